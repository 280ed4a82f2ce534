using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;
using Belnozo.Online;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// The <b>presentation</b> of connecting and failing, where it has to live <i>over</i> a loaded world.
/// </summary>
internal static class OnlineOverlay
{
	public const float PanelWidth = 640f;

	public const float PanelHeight = 168f;

	/// <summary>
	/// What the overlay is, from what the controller knows.
	/// </summary>
	/// <param name="phase">
	/// <c>null</c> when there is no session at all.
	/// </param>
	/// <param name="worldBegun">
	/// Whether a world has been loaded.
	/// </param>
	public static OnlineOverlayMode ModeOf(OnlineSession.Phase? phase, bool worldBegun) => phase switch
	{
		null => OnlineOverlayMode.None,
		OnlineSession.Phase.Closed => OnlineOverlayMode.None,
		OnlineSession.Phase.Failed => worldBegun ? OnlineOverlayMode.FailedInGame : OnlineOverlayMode.FailedAtTitle,
		// A world already present means we are not <i>between</i> worlds in any way the overlay means.
		_ => worldBegun ? OnlineOverlayMode.None
		: phase == OnlineSession.Phase.Connecting ? OnlineOverlayMode.Connecting
		: OnlineOverlayMode.Joining,
	};

	/// <summary>
	/// The title and detail line the panel shows for a mode.
	/// </summary>
	public static (string Title, string Detail) Words(OnlineOverlayMode mode, string host, string name, string failure, string note) =>
		mode is OnlineOverlayMode.FailedAtTitle or OnlineOverlayMode.FailedInGame
			? (
				Title: "OFFLINE",
				Detail: failure ?? "DISCONNECTED FROM THE SERVER"
			)
			: (
				Title: mode == OnlineOverlayMode.Connecting ? "CONNECTING" : "JOINING THE WORLD",
				Detail: mode == OnlineOverlayMode.Connecting ? $"KNOCKING AT {host.ToUpperInvariant()}"
				: note.Length > 0 ? note
				: $"WELCOME, {name.ToUpperInvariant()}"
			);

	/// <summary>
	/// Dims and hot-gates the pass and draws the panel.
	/// </summary>
	public static void Draw(Widgets w, int width, int height, OnlineOverlayMode mode,
		string host, string name, string failure, string note,
		Action leave, Action quit)
	{
		// No session, a closed one, or a world already loaded with a live session draws nothing,
		// so the world stays playable.
		if (mode == OnlineOverlayMode.None) return;
		// Centres the panel; with a window smaller than 640 by 168 the origin goes negative and
		// the panel is clipped at the edges.
		float x = (width - PanelWidth) / 2, y = (height - PanelHeight) / 2;

		w.Dimmer(width, height);
		// A full-screen hot region with an empty action swallows clicks, so nothing under the
		// panel can be used while it shows.
		w.Hot(0, 0, width, height, () => { });
		w.Frame(x, y, PanelWidth, PanelHeight);

		var (title, detail) = Words(mode, host, name, failure, note);
		// Either failure mode draws the title in the danger colour.
		bool severe = mode is OnlineOverlayMode.FailedAtTitle or OnlineOverlayMode.FailedInGame;
		Centred(w, x, PanelWidth, y + 28, 2, title, severe ? Widgets.DangerText : Widgets.Accent);
		float dy = y + 70;
		// Detail is wrapped at 100 and cut to two lines, so a long failure text never runs past
		// the button.
		foreach (string line in OnlineScreen.Wrap(detail, 100).Take(2))
		{
			Centred(w, x, PanelWidth, dy, 1, line, Widgets.Dim);
			dy += 14;
		}

		// One button per mode.
		float bx = x + (PanelWidth - 200) / 2, by = y + PanelHeight - 56;
		// Failing in a world offers only QUIT; failing at the title goes BACK and connecting or
		// joining offers CANCEL, both through the same leave action.
		if (mode == OnlineOverlayMode.FailedInGame)
			w.Button(bx, by, 200, 40, "QUIT", quit, Widgets.Danger, true);
		else
			w.Button(bx, by, 200, 40, mode == OnlineOverlayMode.FailedAtTitle ? "BACK" : "CANCEL", leave, null, true);
	}

	private static void Centred(Widgets w, float x, float width, float y, int scale, string text, Vector4 colour)
	{
		// Measure takes the scale so the text is centred at its drawn size.
		w.Label(x + (width - BitmapFont.Measure(text, scale)) / 2, y, scale, text, colour);
	}
}
