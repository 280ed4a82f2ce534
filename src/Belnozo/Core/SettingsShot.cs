/*
 * Renders one frame of the pause menu, or of one settings tab, off-screen and saves it as a PNG,
 * returning 0 on success or 1 for an unknown page name. The page name drives everything. A "pause"
 * prefix selects the world variant, read word by word in PauseVariant. Any other name must map to
 * a tab through TabCalled, and sound-* names also set the voice controls in VoiceState. The
 * settings and menu are fully configured before a single frame is drawn and handed to UiShot.
 */
using System.Numerics;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>Saves the PAUSE/SETTINGS page as a PNG, on the ordinary widgets, so you can see what it looks like for real.</summary>
internal static class SettingsShot
{
	public static int Run(string page, string path, int width = 1920, int height = 1080)
	{
		// Tab names never start with "pause", so a page is either a world variant or a tab, never
		// both.
		bool world = page.StartsWith("pause", StringComparison.OrdinalIgnoreCase);
		SettingsTab? tab = TabCalled(page);
		if (!world && tab is null)
		{
			Console.WriteLine("no settings tab called " + page + " - graphics, sound, pause or pause-wait");
			return 1;
		}

		var ui = new UiRenderer();
		var widgets = new Widgets(ui);
		// This matches "nodlss" anywhere in the name, not only in "graphics-nodlss".
		bool noDlss = page.Contains("nodlss", StringComparison.OrdinalIgnoreCase);
		var settings = new SettingsPage(widgets) { UpscalerAvailable = !noDlss, UpscalerRenderSize = (2560, 1440), UpscalerWhyNot = noDlss ? "an NVIDIA RTX card is needed" : null };
		SettingsTabsSelfTest.GiveMicrophones(settings);

		// This is the default meter level; VoiceState overrides it for the open, off, key and
		// nomic sound pages.
		settings.MicLevelDb = -38f;

		VoiceState(settings, page);

		var menu = new PauseMenu(widgets, settings);
		if (tab is SettingsTab chosen) settings.Open(chosen);

		if (world) PauseVariant(menu, page);

		ui.Begin(width, height);
		// The pointer is placed outside the frame, so no widget is drawn under the mouse.
		widgets.BeginFrame(new Vector2(-1f, -1f));
		menu.Draw(width, height, new Player(), seed: 0, uiScale: 1f, viewChunks: 16, machineMaxChunks: 384);
		UiShot.Write(ui, width, height, path);
		Console.WriteLine("wrote " + path);
		return 0;
	}

	// The words after "pause" in the page name decide which situation the pause menu is drawn in.
	internal static void PauseVariant(PauseMenu menu, string page)
	{
		// Skip(1) drops the leading "pause": "Pause-Online-GM" becomes {online, gm}.
		var words = page.ToLowerInvariant().Split('-', StringSplitOptions.RemoveEmptyEntries).Skip(1).ToHashSet();
		bool Has(string word) => words.Contains(word);

		if (Has("wait")) menu.UnstuckWait = 7f;
		if (Has("demo")) menu.ToolsOffered = false;
		if (Has("online") || Has("gm") || Has("leave")) menu.Online = true;
		if (Has("gm")) menu.GamemakerOnline = true;
		if (Has("quest")) menu.QuestActive = true;
		// Only "boss" sets LeavesFight to true; "captain" or "ally" alone sets it false, and with
		// none of the three it stays untouched.
		if (Has("boss") || Has("captain") || Has("ally")) menu.LeavesFight = Has("boss");
		if (Has("hold")) menu.StoryHolds = true;

		// The situation is set before AskToQuit/AskToLeave.
		menu.Situation = new PauseWorld
		{
			Online = menu.Online,
			Fight = Has("fight"),
			Scene = Has("scene"),
			Boss = Has("captain") ? WorldBossRole.Captain : Has("ally") ? WorldBossRole.Ally : WorldBossRole.None,
			Party = Has("host") ? Online.GqRole.Host : Has("member") ? Online.GqRole.Member : Online.GqRole.None,
			InGroup = Has("group"),
			InDungeon = Has("dungeon")
		};
		if (Has("quit")) menu.AskToQuit();
		if (Has("leave")) menu.AskToLeave();
	}

	// Sets up the voice chat controls the way each sound-* page name asks for.
	private static void VoiceState(SettingsPage settings, string page)
	{
		// Any other name, such as plain "sound", keeps the microphones from GiveMicrophones.
		switch (page.ToLowerInvariant())
		{
			case "sound-open":
				settings.Voice.OpenMic = true;
				settings.Microphones = ["HEADSET MIC", "MICROPHONE (USB AUDIO CODEC 2000 PRO) STEREO"];
				settings.Voice.Microphone = "MICROPHONE (USB AUDIO CODEC 2000 PRO) STEREO";
				settings.MicLevelDb = -22f;
				break;
			case "sound-off":
				settings.Voice.Enabled = false;
				settings.MicLevelDb = -100f;
				break;
			case "sound-key":
				settings.AwaitingTalkKey = true;
				settings.MicLevelDb = -100f;
				break;
			case "sound-nomic":
				settings.Microphones = [];
				settings.Voice.Microphone = "";
				settings.MicrophoneProblem = "NO MICROPHONE FOUND";
				settings.MicLevelDb = -100f;
				break;
		}
	}

	/// <summary>
	/// The whole name must match after lowercasing, so "graphics-foo" gives null and Run exits with
	/// 1.
	/// </summary>
	internal static SettingsTab? TabCalled(string page)
		=> page.ToLowerInvariant() switch
		{
			"graphics" or "graphics-nodlss" => SettingsTab.Graphics,
			"sound" or "sound-open" or "sound-off" or "sound-key" or "sound-nomic" => SettingsTab.Sound,
			_ => null
		};
}
