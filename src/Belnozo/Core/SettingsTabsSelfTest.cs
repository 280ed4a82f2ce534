using System.Numerics;
using Belnozo.Audio;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>Clicks every control the settings page draws THE WAY THE GAME CLICKS IT, and checks that each one is answered on the tab it belongs to. Each check is made from a brand-new page, because a click holds.</summary>
public static class SettingsTabsSelfTest
{
	private const int Width = 1920;
	private const int Height = 1080;

	// The step in pixels between two clicks of a sweep.
	private const int Grid = 8;

	/// <summary>
	/// One entry per FloraSetting value, so a new plant setting is expected to answer without this
	/// list changing.
	/// </summary>
	internal static readonly string[] GraphicsSettings = [.. new List<string>
	{
		"VIEW DISTANCE -", "VIEW DISTANCE +", "VOLUMETRIC FOG", "DEPTH OF FIELD", "AMBIENT OCCLUSION", "FULLSCREEN",
		"DLSS -", "DLSS +", "HD WATER", "WATER RAYTRACING", "SUN AND MOON RAYS",
	}, .. Enum.GetValues<FloraSetting>().Select(s => "PLANTS " + s)];

	internal static readonly string[] SoundSettings = ["MUSIC", "NATURE", "NPC BABBLE", "COMBAT GRUNTS", "ALL OTHER SOUNDS", "VOICE", "MICROPHONE -", "MICROPHONE +", "VOICE CHAT", "TALK KEY", "OPEN MIC THRESHOLD"];

	// Runs every check and returns how many failed.
	public static int Run()
	{
		return Check("every graphics setting answers a click on the GRAPHICS tab, and no sound one does", () =>
			{
				var reached = WithWaterOn(true, () => Reached(SettingsTab.Graphics));
				// "TO SOUND" and "BACK" are not events; Reached adds them when a click changes the
				// tab or closes the page.
				return Holds(reached, "GRAPHICS", [.. GraphicsSettings, "TO SOUND", "BACK"]) && Lacks(reached, "GRAPHICS", SoundSettings);
			})
			+ Check("with the high-definition water off, its raytraced reflections are dead: nothing answers as them, and the water's own switch still does", () =>
			{
				var reached = WithWaterOn(false, () => Reached(SettingsTab.Graphics));
				// HD WATER must still answer with the water off. Only the raytracing toggle is
				// expected to go dead.
				return Holds(reached, "GRAPHICS (water off)", ["HD WATER", "SUN AND MOON RAYS"]) && Lacks(reached, "GRAPHICS (water off)", ["WATER RAYTRACING"]);
			})
			+ Check("on a machine without DLSS its steppers are dead: nothing answers as them, and every other graphics setting still does", () =>
			{
				var reached = WithWaterOn(true, () => Reached(SettingsTab.Graphics, dlss: false));
				// Every graphics setting except the two DLSS steppers, plants included, must still
				// answer without DLSS.
				return Holds(reached, "GRAPHICS (no DLSS)", GraphicsSettings.Where(s => !s.StartsWith("DLSS", StringComparison.Ordinal)).ToArray())
					&& Lacks(reached, "GRAPHICS (no DLSS)", ["DLSS -", "DLSS +"]);
			})
			+ Check("every volume slider answers a click on the SOUND tab, and no graphics setting does", () =>
			{
				var reached = Reached(SettingsTab.Sound);
				return Holds(reached, "SOUND", [.. SoundSettings, "TO GRAPHICS", "BACK"]) && Lacks(reached, "SOUND", GraphicsSettings);
			})
			+ Check("every sound the game names answers to the slider it belongs under: babble, grunts, or the rest", () =>
			{
				var wrong = new List<string>();
				void Expect(IEnumerable<string> names, SoundGroup group)
				{
					foreach (string name in names)
					{
						if (SoundGroups.Of(name) != group) wrong.Add($"{name} is {SoundGroups.Of(name)}, not {group}");
					}
				}

				Expect(Babble.Sounds, SoundGroup.Babble);
				Expect(Enum.GetValues<Gender>().Select(g => PersonVoice.Herm(g)), SoundGroup.Babble);
				Expect(Enum.GetValues<Gender>().SelectMany(g => new[] { PersonVoice.Cry(g), PersonVoice.Hurt(g) }), SoundGroup.Grunts);
				Expect(["player_hurt", "mob_hurt", "mob_die", "wolf_snarl", "brute_roar", "skeleton_rattle", "slime_squelch"], SoundGroup.Grunts);
				Expect(["hit_hard", "hit_flesh", "swing", "step_soft", "ui_click", "musket_fire", "door_open", "thunder_crack"], SoundGroup.Other);
				// The two names differ only in case, so this checks that the grouping does not
				// depend on case.
				Expect(["voice_hail", "VOICE_walk_a"], SoundGroup.Voice);

				foreach (string line in wrong) Console.WriteLine("    " + line);
				return wrong.Count == 0;
			})
			+ Check("each effect slider turns down its own sounds and only its own, on sounds already playing", () =>
			{
				// Every sound plays the same constant 0.25 sample, so the mix is 0.25 for each
				// sound still audible times its group volume.
				float[] tone = Enumerable.Repeat(0.25f, 4096).ToArray();
				var stage = new SoundStage(new SoundBank([("npc_babble_male_a", tone), ("npc_hurt_male", tone), ("hit_hard", tone)]));
				stage.Play("npc_babble_male_a", 1f, 1f);
				stage.Play("npc_hurt_male", 1f, 1f);
				stage.Play("hit_hard", 1f, 1f);

				float Level()
				{
					var buffer = new float[64];
					stage.Read(buffer, 0, buffer.Length);
					// The second-to-last sample is read, well inside the 4096-sample tone, so the
					// level is taken after playback has started.
					return buffer[^2];
				}

				float all = Level();
				stage.BabbleVolume = 0f;
				float noBabble = Level();
				stage.GruntVolume = 0f;
				float noGrunts = Level();
				stage.OtherVolume = 0.5f;
				float halfRest = Level();

				// Worked numbers: all three sounds give 0.75. With babble at zero it is 0.5, or
				// 2/3 of that. With grunts also at zero it is 0.25, or 1/3. With the rest at half
				// it is 0.125, or 1/6. Reading between the volume changes shows the change reaches
				// sounds already playing.
				bool ok = Near(all, 0.75f) && Near(noBabble, all * 2f / 3f) && Near(noGrunts, all / 3f) && Near(halfRest, all / 6f);
				if (!ok) Console.WriteLine($"    heard {all:0.###}, {noBabble:0.###} without babble, {noGrunts:0.###} without grunts, {halfRest:0.###} at half the rest");
				return ok;

				static bool Near(float a, float b) => MathF.Abs(a - b) < 0.001f;
			})
			+ Check("the settings open on GRAPHICS, and come back on the tab they were left on", () =>
			{
				(UiRenderer ui, Widgets widgets, SettingsPage page, PauseMenu menu, Player player) = Fresh();

				// Reset between clicks brings back a closed pause menu. The button is kept so it
				// can be clicked again later.
				Vector2? opener = Find(ui, widgets, menu, player, menu.Reset, () => page.Showing);
				if (opener is not Vector2 settingsButton)
				{
					Console.WriteLine("    nothing on the pause menu opens the settings page");
					return false;
				}
				if (page.Tab != SettingsTab.Graphics)
				{
					Console.WriteLine($"    a new pause menu opened its settings on {page.Tab}, not GRAPHICS");
					return false;
				}

				// Each miss reopens GRAPHICS, so only a click that turns this tab to SOUND counts.
				Vector2? toSound = Find(ui, widgets, menu, player, () => page.Open(SettingsTab.Graphics), () => page.Showing && page.Tab == SettingsTab.Sound);
				if (toSound is null)
				{
					Console.WriteLine("    nothing on the GRAPHICS tab turns the page to SOUND");
					return false;
				}

				// Leave the settings, then start a new pause, while keeping the same page. The tab
				// must be remembered across that.
				menu.BackOut();
				menu.Reset();
				Draw(ui, widgets, menu, player);
				widgets.Click(settingsButton);
				if (!page.Showing || page.Tab != SettingsTab.Sound)
				{
					Console.WriteLine("    left on SOUND, the settings came back " + (page.Showing ? $"on {page.Tab}" : "closed"));
					return false;
				}
				return true;
			})
			+ Check("the push-to-talk key waits for a key only while the SOUND tab is up (BACK, Escape and the other tab let it go, so a key pressed later in the world is never taken for it), and refuses the keys the world uses", () =>
			{
				var page = new SettingsPage(new Widgets(new UiRenderer()));
				page.Open(SettingsTab.Sound);
				page.AwaitingTalkKey = true;
				// Setting the flag directly stands in for the key button being pressed.
				if (!page.AwaitingTalkKey) return Say("    pressing the key button did not start the wait");

				page.Close();
				if (page.AwaitingTalkKey) return Say("    BACK left the page waiting for a key");

				page.Open(SettingsTab.Sound);
				if (page.AwaitingTalkKey) return Say("    the page came back still waiting for a key");

				page.AwaitingTalkKey = true;
				page.Open(SettingsTab.Graphics);
				if (page.AwaitingTalkKey) return Say("    turning to the GRAPHICS tab left the page waiting for a key");

				page.Open(SettingsTab.Sound);
				page.AwaitingTalkKey = true;
				page.BackOut();
				if (page.AwaitingTalkKey) return Say("    Escape left the page waiting for a key");

				// Key.Unknown is in the refused list, so an unrecognised key can never become the
				// talk key.
				Key[] refused = [Key.E, Key.F, Key.Q, Key.W, Key.Space, Key.ShiftLeft, Key.ControlLeft, Key.Number3, Key.Keypad2, Key.F5, Key.Tab, Key.Enter, Key.Escape, Key.Up, Key.Unknown, Key.C];
				Key[] allowed = [Key.V, Key.U, Key.I, Key.N, Key.Z, Key.X];
				foreach (Key key in refused)
				{
					if (!Game.TalkKeyRefused(key)) return Say($"    {key} was offered as the talk key");
				}
				foreach (Key key in allowed)
				{
					if (Game.TalkKeyRefused(key)) return Say($"    {key} was refused as the talk key");
				}
				return true;
			});
	}

	internal static void GiveMicrophones(SettingsPage page)
	{
		page.Microphones = ["HEADSET MIC", "DESK MIC", "WEBCAM"];
		page.Voice.Microphone = "DESK MIC";
	}

	// Runs a sweep with the high-definition water switched on or off, and puts the setting back afterwards.
	internal static T WithWaterOn<T>(bool on, Func<T> sweep)
	{
		// GraphicsTuning.Current is shared by every check, so it is restored even when the sweep
		// throws.
		bool was = GraphicsTuning.Current.HdWater;
		GraphicsTuning.Current.HdWater = on;
		try { return sweep(); }
		finally { GraphicsTuning.Current.HdWater = was; }
	}

	// Sweeps the page once and returns the name of every control that answered, exactly as the player would find them: a pixel at a time,
	// draw, click, note what the click did, and reopen the page whenever a page change shut it. A fresh page and renderer every time,
	// because a click holds. `dlss` is whether the machine offers DLSS, true by default.
	private static HashSet<string> Reached(SettingsTab tab, bool dlss = true)
	{
		(UiRenderer ui, Widgets widgets, SettingsPage page, PauseMenu menu, Player player) = Fresh();
		// This has to be set before the first Draw so the steppers are laid out as dead.
		page.UpscalerAvailable = dlss;
		string? heard = null;
		// Registered once. heard is cleared before each click, so a name counts only for the click
		// that raised it.
		Listen(page, name => heard = name);

		var reached = new HashSet<string>();
		page.Open(tab);
		Draw(ui, widgets, menu, player);

		for (int y = 0; y < Height; y += Grid)
		{
			for (int x = 0; x < Width; x += Grid)
			{
				heard = null;
				// A click that hits nothing is skipped without redrawing, because the page is
				// unchanged.
				if (!widgets.Click(new Vector2(x, y))) continue;
				if (heard != null) reached.Add(heard);
				if (!page.Showing) reached.Add("BACK");                                         // Closes the whole page.
				else if (page.Tab != tab) reached.Add(page.Tab == SettingsTab.Sound ? "TO SOUND" : "TO GRAPHICS");

				// Reopening and redrawing after every hit is needed, because widgets answer where
				// the last Draw placed them.
				page.Open(tab);                                                                 // Puts it back so the sweep keeps to the one it is on.
				Draw(ui, widgets, menu, player);
			}
		}
		return reached;
	}

	// Clicks across the screen until a click does what `found` looks for, and returns where that was; `before` sets the menu up again after every other click.
	private static Vector2? Find(UiRenderer ui, Widgets widgets, PauseMenu menu, Player player, Action before, Func<bool> found)
	{
		// The first set-up comes before the first draw. After that it runs again only after a
		// click that hit something but was not the one looked for.
		before();
		Draw(ui, widgets, menu, player);

		for (int y = 0; y < Height; y += Grid)
		{
			for (int x = 0; x < Width; x += Grid)
			{
				var at = new Vector2(x, y);
				if (!widgets.Click(at)) continue;
				if (found()) return at;

				before();
				Draw(ui, widgets, menu, player);
			}
		}
		return null;
	}

	// A new renderer, widgets, settings page, pause menu and player, so no check sees what an earlier click left behind.
	private static (UiRenderer ui, Widgets widgets, SettingsPage page, PauseMenu menu, Player player) Fresh()
	{
		var ui = new UiRenderer();
		var widgets = new Widgets(ui);
		var page = new SettingsPage(widgets) { UpscalerAvailable = true, UpscalerRenderSize = (2560, 1440) };
		GiveMicrophones(page);

		// This is shared state, set to a fixed value so the DLSS steppers start from the same
		// setting in every check.
		GraphicsTuning.Current.Upscaler = "quality";
		return (ui, widgets, page, new PauseMenu(widgets, page), new Player());
	}

	// Draws the pause menu once at the sweep's size, so the widgets know where everything is.
	private static void Draw(UiRenderer ui, Widgets widgets, PauseMenu menu, Player player)
	{
		ui.Begin(Width, Height);
		// The off-screen cursor keeps hover from touching any control.
		widgets.BeginFrame(new Vector2(-1, -1));
		menu.Draw(Width, Height, player, seed: 0, uiScale: 1, viewChunks: 16, machineMaxChunks: 384);
	}

	// Every event the page can raise for a click, each reported under the name of the control that raised it.
	internal static void Listen(SettingsPage page, Action<string> heard)
	{
		// Steppers report one name per direction, judged by the step's sign. A step of 0 would
		// count as "+".
		page.ViewDistanceRequested += step => heard(step < 0 ? "VIEW DISTANCE -" : "VIEW DISTANCE +");
		page.VolumetricFogToggled += () => heard("VOLUMETRIC FOG");
		page.DepthOfFieldToggled += () => heard("DEPTH OF FIELD");
		page.AmbientOcclusionToggled += () => heard("AMBIENT OCCLUSION");
		page.FloraSettingToggled += s => heard("PLANTS " + s);
		page.FullscreenToggled += () => heard("FULLSCREEN");
		page.UpscalerRequested += step => heard(step < 0 ? "DLSS -" : "DLSS +");
		page.HdWaterToggled += () => heard("HD WATER");
		page.WaterRaytracingToggled += () => heard("WATER RAYTRACING");
		page.SunMoonRaysToggled += () => heard("SUN AND MOON RAYS");

		// Slider events report only the name. The value it was set to is ignored.
		page.MusicVolumeRequested += _ => heard("MUSIC");
		page.NatureVolumeRequested += _ => heard("NATURE");
		page.BabbleVolumeRequested += _ => heard("NPC BABBLE");
		page.GruntVolumeRequested += _ => heard("COMBAT GRUNTS");
		page.SfxVolumeRequested += _ => heard("ALL OTHER SOUNDS");
		page.VoiceVolumeRequested += _ => heard("VOICE");

		page.MicrophoneStepped += step => heard(step < 0 ? "MICROPHONE -" : "MICROPHONE +");
		page.VoiceModeStepped += () => heard("VOICE CHAT");
		page.TalkKeyRebindRequested += () => heard("TALK KEY");
		page.VoiceSensitivityRequested += _ => heard("OPEN MIC THRESHOLD");
	}

	private static bool Say(string line)
	{
		Console.WriteLine(line);
		return false;
	}

	// Every wanted name has to have been heard.
	internal static bool Holds(HashSet<string> reached, string tab, string[] wanted)
	{
		// The missing names are printed in the order they are wanted.
		var missing = wanted.Where(name => !reached.Contains(name)).ToList();
		if (missing.Count == 0) return true;
		Console.WriteLine("    nothing on the " + tab + " tab answers as " + string.Join(", ", missing));
		return false;
	}

	// None of the unwanted names may have been heard.
	internal static bool Lacks(HashSet<string> reached, string tab, string[] unwanted)
	{
		var wrong = unwanted.Where(reached.Contains).ToList();
		if (wrong.Count == 0) return true;
		Console.WriteLine("    the " + tab + " tab also answers as " + string.Join(", ", wrong));
		return false;
	}

	// Runs one check, prints whether it passed, and returns 1 if it failed.
	private static int Check(string name, Func<bool> test)
	{
		bool ok;
		// An exception counts as a failure, so the remaining checks still run and are counted.
		try { ok = test(); }
		catch (Exception ex) { Console.WriteLine("    threw " + ex.GetType().Name + ": " + ex.Message); ok = false; }
		Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name);
		return ok ? 0 : 1;
	}
}
