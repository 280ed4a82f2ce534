using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Silk.NET.Input;

namespace Belnozo.Core;

// THE PAPER DOLL. A bench, a wardrobe, and a mirror. The bench holds what you are building;
// the wardrobe holds what you have saved alongside the game's own looks; the mirror is the
// avatar itself, turning. You paint the cells of the design you are holding, and nothing is
// worn until you save it.
//
// Leaving with paint on the bench and never saving it puts the last saved look back.
public sealed partial class CharacterScreen
{
	private readonly Widgets _w;
	private readonly CharacterWardrobe _wardrobe;
	private string _cameInWearing;
	private MobBlueprint _openedWith;
	private MobBlueprint _asking;
	private bool _showingMine;
	private int _scroll;
	private float _clock;
	private readonly PreviewTurn _turn;
	public const float TipLimit = 1.05f;
	private string _notice;
	private float _noticeFor;

	public const float BenchFill = 0.86f;
	private const float TabsH = 34f;

	public event Action CloseRequested;
	public event Action BenchChanged;
	public event Action Saved;

	public MobBlueprint Bench { get; private set; }
	public bool Dirty { get; private set; }

	// Yaw around the vertical.
	public float Facing => (MathF.PI / 2f) + _turn.Spin;

	// How far the preview is tipped.
	public float Tip => _turn.Tilt;

	// A wardrobe tile shows the design front on, whatever the spin landed it at.
	public static float TileFacing => MathF.PI / 2f;

	public CharacterScreen(Widgets widgets, CharacterWardrobe wardrobe)
	{
		_w = widgets;
		_wardrobe = wardrobe;
		_cameInWearing = "";
		_turn = new PreviewTurn(0f, 0f, TipLimit);
		_notice = "";
		_brush = MobMaterial.SkinLight;
	}

	public void Open()
	{
		_wardrobe.Load(GameLibrary);
		_cameInWearing = _wardrobe.ActiveId;

		var active = _wardrobe.Active;
		// What you are wearing is what the mirror shows; someone you have never been starts
		// with the face the game gives you.
		Bench = active != null ? CharacterWardrobe.Copy(active, active.Id) : StartingPoint();
		// A separate copy of the opening look is what Revert and Leave restore. It is null only
		// when there is nothing worn and no starting design.
		_openedWith = Bench != null ? CharacterWardrobe.Copy(Bench, Bench.Id) : null;

		Dirty = false;
		_lastTouched = null;
		_asking = null;
		_scroll = 0;
		_notice = "";
		_noticeFor = 0f;

		// The screen opens on the player's own designs if there are any, otherwise on the built-in
		// ones.
		_showingMine = _wardrobe.Mine.Count > 0;

		BenchChanged?.Invoke();
	}

	public MobDatabase GameLibrary { get; set; }

	// ---------------------------------------------------------------- update

	public void Update(float dt)
	{
		_clock += dt;
		_turn.Tick(dt);

		if (_noticeFor > 0f) _noticeFor = MathF.Max(0f, _noticeFor - dt);
	}

	private void Say(string line) { _notice = line; _noticeFor = 3f; }

	// --------------------------------------------------------------- pointer

	public void OnPointerDown(Vector2 position)
	{
		// While a question is open the turn never grabs, so every press goes to the widgets and
		// only the modal's buttons can answer.
		if (_asking == null && _turn.TryGrab(position)) return;
		_w.Click(position, false);
	}

	public void OnPointerMove(Vector2 position) => _turn.Drag(position);

	public void OnPointerUp(Vector2 position, int width, int height)
	{
		// No grab means a widget took the press, so letting go must not paint under it.
		if (!_turn.Held) return; // a button took it
		// A release that counts as a drag turned the figure. Only a press and release that did not
		// turn it paints a cell.
		if (_turn.Release()) return;

		PaintAt(position, width, height);
	}

	private void SetHairStyle(string id)
	{
		var design = Bench;
		if (design == null || string.Equals(design.HairStyle, id, StringComparison.OrdinalIgnoreCase)) return;

		design.HairStyle = id;
		Dirty = true;
		BenchChanged?.Invoke();
	}

	private void SetHairColour(string material)
	{
		var design = Bench;
		if (design == null || string.Equals(design.HairColour, material, StringComparison.OrdinalIgnoreCase)) return;

		design.HairColour = material;
		Dirty = true;
		BenchChanged?.Invoke();
	}

	public void OnScroll(float wheel)
	{
		if (_asking != null) return; // the question owns the screen until it is answered

		// The wheel moves one row per notch whatever its size. Scrolling up lowers the row. The
		// upper limit is set in DrawWardrobe.
		_scroll = Math.Max(0, _scroll - Math.Sign(wheel));
	}

	/// <summary>Escape backs out of a question before it closes the room.</summary>
	public void OnKeyDown(Key key)
	{
		if (key != Key.Escape) return;

		// With a question open, Escape only closes the question and the screen stays.
		if (_asking != null) { _asking = null; return; }

		Leave();
	}

	// ---------------------------------------------------------------- layout

	private const float Margin = 56f;
	private const float HeadY = 48f;

	private static float BodyY => 112f;
	private static float FootY(int height) => height - Margin - 32f;

	private static float BodyH(int height) => FootY(height) - 20f - BodyY;

	// The well the figure stands in, between the tools and the wardrobe. CharacterBrush's
	// squares land where this draws them only because these agree.
	public (float X, float Y, float W, float H) BenchWell(int width, int height)
	{
		float cx = Margin + ToolsW + Gutter;
		// The well is never narrower than 80 however small the window. CharacterBrush uses this
		// same rectangle to place and hit the squares.
		return (cx, BodyY, MathF.Max(80f, width - Margin - WardrobeW - Gutter - cx), BodyH(height));
	}

	private const float ToolsW = 380f;
	private const float WardrobeW = 560f;
	private const float Gutter = 32f;
	private const int Columns = 3;
	private const float TileGap = 10f;

	private const float Swatch = 34f;
	private const float SwatchPitch = 39f;

	/// <summary>
	/// With 3 columns and 10 gaps: (560 - 40) / 3 is about 173.3 wide, and about 234 tall once
	/// scaled by 1.35.
	/// </summary>
	private static float TileSize => (WardrobeW - TileGap * (Columns + 1)) / Columns;

	// Taller than wide, because what it shows is a figure.
	private static float TileHeight => TileSize * 1.35f;

	// The paint on offer.
	private MobMaterial _brush;
	private CharacterBrush.Reach _reach;

	/// <summary>The material the brush last painted over, so the step back in the toolbar has
	/// something real to undo.</summary>
	private MobMaterial? _lastTouched;

	// ------------------------------------------------------------------ tiles

	/// <summary>
	/// The shelf tiles that fit the wardrobe at the current scroll; <see cref="TileFacing"/> is
	/// the only pose a shelf item has, front on.
	/// </summary>
	public IEnumerable<(MobBlueprint Design, float X, float Y, float Width, float Height)> Tiles(int width, int height)
	{
		var all = Shelf;

		float gridX = width - Margin - WardrobeW;
		float gridY = BodyY + 34f + 28f;
		float gridH = BodyH(height) - 34f - 28f;

		// At least one row is always shown, even in a window too short for a whole tile.
		int rows = Math.Max(1, (int)(gridH / (TileHeight + TileGap)));

		for (int i = 0; i < all.Count; i++)
		{
			// The rows above the scroll get negative numbers, and rows past the visible count are
			// skipped, so only on-screen tiles are yielded.
			int row = i / Columns - _scroll;
			if (row < 0 || row >= rows) continue;

			int col = i % Columns;
			float tx = gridX + TileGap + col * (TileSize + TileGap);
			float ty = gridY + row * (TileHeight + TileGap);

			// The height given back is TileSize, the square where the figure sits. The name and
			// tag are drawn below it, inside the taller TileHeight hit area.
			yield return (all[i], tx, ty, TileSize, TileSize);
		}
	}

	private IReadOnlyList<MobBlueprint> Shelf => _showingMine ? _wardrobe.Mine : _wardrobe.Starting;

	// ---------------------------------------------------------------- draw

	public void Draw(int width, int height)
	{
		// The play world under it, so it is clear what is local and what is the room.
		_w.Ui.Rect(0, 0, width, height, new Vector4(0.02f, 0.025f, 0.035f, 0.96f));

		_w.Label(Margin, HeadY, 5, "CHARACTER", Widgets.White);
		_w.Label(Margin, HeadY + 52f, 1, "WHO YOU ARE. CHOOSE A LOOK, OR PAINT ONE - NOTHING IS YOURS UNTIL YOU SAVE.", Widgets.Dim);

		DrawTools(height);
		DrawBenchFrame(width, height);
		DrawWardrobe(width, height);
		DrawFoot(width, height);

		if (_noticeFor > 0f && _notice.Length > 0)
			_w.LabelCentred(width * 0.5f, FootY(height) - 30f, 1, _notice, Widgets.Fade(Widgets.WarnText, Math.Clamp(_noticeFor, 0f, 1f)));
	}

	private void DrawTools(int height)
	{
		float h = BodyH(height);
		_w.Ui.Rect(Margin, BodyY, ToolsW, h, Widgets.Panel);
		_w.Ui.RectOutline(Margin, BodyY, ToolsW, h, 1f, Widgets.Border);

		_w.SectionHeading(Margin + 12f, BodyY + 12f, ToolsW - 24f, "ON THE BENCH");

		string name = Bench?.Name ?? "THE DEFAULT LOOK";
		_w.Label(Margin + 12f, BodyY + 44f, 3, name.ToUpperInvariant(), Widgets.White);
		_w.Label(Margin + 12f, BodyY + 76f, 1, Bench == null
			? "THE FACE THE GAME GIVES YOU"
			: Mine(Bench) ? "ONE OF YOURS" : "FROM THE GAME'S OWN PEOPLE", Widgets.Dim);
		_w.Label(Margin + 12f, BodyY + 100f, 1, Dirty ? "NOT SAVED YET" : "SAVED", Dirty ? Widgets.WarnText : Widgets.GoodText);

		DrawPaint(BodyY + 140f, h);

		var design = Bench;
		if (design != null && Mine(design))
			_w.Button(Margin + 12f, BodyY + h - 44f, ToolsW - 24f, 32f, "FORGET THIS ONE",
				() => Forget(design), Widgets.Danger, true);
	}

	// ------------------------------------------------------------ paint

	/// <summary>The paints the brush can carry: skin, hair, eyes and the cloths a look is worn in.</summary>
	private static readonly MobMaterial[] Paints =
	{
		MobMaterial.SkinLight, MobMaterial.SkinMid, MobMaterial.SkinDeep, MobMaterial.SkinDark,
		MobMaterial.SkinShade, MobMaterial.Flesh, MobMaterial.Eye, MobMaterial.EyeDark,
		MobMaterial.HairBlack, MobMaterial.HairBrown, MobMaterial.HairGinger, MobMaterial.HairGrey,
		MobMaterial.Cloth, MobMaterial.Denim, MobMaterial.Periwinkle, MobMaterial.Slate,
		MobMaterial.Leather, MobMaterial.Hide, MobMaterial.Fur, MobMaterial.FurDark,
		MobMaterial.Iron, MobMaterial.Brass, MobMaterial.Gold, MobMaterial.Bone,
	};

	/// <summary>
	/// The brush, what it reaches, the step back, and the hair worn over the painted head.
	/// </summary>
	private void DrawPaint(float top, float h)
	{
		float x = Margin + 12f;
		float w = ToolsW - 24f;
		float y = top;

		_w.SectionHeading(x, y, w, "PAINT");
		y += 30f;

		// What a click can reach on the figure.
		float aimW = (w - 12f) / 3f;
		Aim(x, y, aimW, "EVERYTHING", CharacterBrush.Reach.Everything);
		Aim(x + aimW + 6f, y, aimW, "BODY", CharacterBrush.Reach.Body);
		Aim(x + (aimW + 6f) * 2f, y, aimW, "LIMBS", CharacterBrush.Reach.Limbs);
		y += 34f;

		int perRow = Math.Max(1, (int)((w + SwatchPitch - Swatch) / SwatchPitch));
		for (int i = 0; i < Paints.Length; i++)
		{
			var paint = Paints[i];
			float sx = x + i % perRow * SwatchPitch;
			float sy = y + i / perRow * SwatchPitch;
			DrawSwatch(sx, sy, paint, paint == _brush, () => _brush = paint);
		}
		y += (Paints.Length + perRow - 1) / perRow * SwatchPitch + 6f;

		// One step back: every cell still wearing what the brush last covered.
		_w.Button(x, y, w, 28f, _lastTouched is { } covered
				? "REPLACE ALL " + covered.ToString().ToUpperInvariant() + " TOO"
				: "NOTHING TO REPLACE",
			ReplaceLast, Widgets.PanelLight, _asking == null && _lastTouched != null && Bench != null);
		y += 40f;

		var design = Bench;
		if (design == null || y + 92f > top + h) return;

		// The hair worn over the painted head: the style steps with the arrows and wraps, the
		// colour is a swatch row with "as painted" first.
		_w.SectionHeading(x, y, w, "HAIR");
		y += 30f;
		var steps = Hairstyles.StyleChoices();
		string style = design.HairStyle ?? "";
		string styleName = style.Length == 0 ? "AS PAINTED" : (Hairstyles.Find(style)?.Name ?? style).ToUpperInvariant();
		bool free = _asking == null;
		_w.Button(x, y, 28f, 24f, "<", () => SetHairStyle(Hairstyles.Step(steps, style, -1)), Widgets.PanelLight, free);
		_w.LabelCentred(x + w * 0.5f, y + 8f, 1, styleName, Widgets.White);
		_w.Button(x + w - 28f, y, 28f, 24f, ">", () => SetHairStyle(Hairstyles.Step(steps, style, 1)), Widgets.PanelLight, free);
		y += 32f;

		var colours = Hairstyles.ColourChoices;
		int lit = Hairstyles.ChoiceIndex(colours, design.HairColour);
		for (int i = 0; i < colours.Count; i++)
		{
			string choice = colours[i];
			float sx = x + i * SwatchPitch;
			if (choice.Length == 0)
			{
				// "As painted" has no colour of its own, so it is a plain square with a dash.
				bool hover = free && _w.Hovered(sx, y, Swatch, Swatch);
				_w.Ui.Rect(sx, y, Swatch, Swatch, Widgets.PanelLight);
				_w.Ui.RectOutline(sx, y, Swatch, Swatch, i == lit ? 3f : 1f, i == lit ? Widgets.White : hover ? Widgets.Accent : Widgets.Border);
				_w.LabelCentred(sx + Swatch * 0.5f, y + Swatch * 0.5f - 4f, 1, "-", Widgets.Dim);
				if (free) _w.Hot(sx, y, Swatch, Swatch, () => SetHairColour(choice));
				continue;
			}
			DrawSwatch(sx, y, Enum.Parse<MobMaterial>(choice), i == lit, () => SetHairColour(choice));
		}
	}

	/// <summary>One way of reaching the design with the brush.</summary>
	private void Aim(float x, float y, float w, string label, CharacterBrush.Reach reach)
	{
		bool on = _reach == reach;
		bool hover = _asking == null && !on && _w.Hovered(x, y, w, 24f);

		_w.Ui.Rect(x, y, w, 24f, on ? Widgets.AccentSelect : hover ? Widgets.AccentWash : Widgets.PanelLight);
		_w.Ui.RectOutline(x, y, w, 24f, on ? 2f : 1f, on ? Widgets.Accent : hover ? Widgets.Accent : Widgets.Border);
		_w.LabelCentred(x + w * 0.5f, y + 7f, 1, label, on ? Widgets.White : Widgets.Dim);

		if (!on && _asking == null)
			_w.Hot(x, y, w, 24f, () => _reach = reach);
	}

	/// <summary>Which cell a pointer would repaint, the same choice the squares are drawn at.</summary>
	internal MobCellData SquareAt(Vector2 pointer, int width, int height)
	{
		var design = Bench;
		if (design == null) return null;

		(float X, float Y, float W, float H) well = BenchWell(width, height);
		var hit = CharacterBrush.SquareAt(design.Cells.Select(c => (c.X, c.Y, c.S)), pointer, well, Facing, Tip, _reach);
		if (hit == null) return null;

		// The hit gives back coordinates, which are mapped to the cell object itself so that
		// painting changes the bench design.
		return design.Cells.FirstOrDefault(c => c.X == hit.Value.Item1 && c.Y == hit.Value.Item2 && c.S == hit.Value.Item3);
	}

	/// <summary>Where a square's centre lands on screen.</summary>
	internal Vector2 SquarePoint(MobCellData cell, int width, int height)
	{
		(float X, float Y, float W, float H) well = BenchWell(width, height);
		return CharacterBrush.SquarePoint(cell.X, cell.Y, cell.S, well, Facing, Tip);
	}

	private void PaintAt(Vector2 pointer, int width, int height)
	{
		var cell = SquareAt(pointer, width, height);
		if (cell != null) PaintOne(cell);
	}

	/// <summary>Paints one cell with the brush, remembering what it carried before.</summary>
	private void PaintOne(MobCellData cell)
	{
		// Painting a cell its own colour changes nothing, so Dirty stays as it is and no notice is
		// shown.
		if (Bench == null || cell.Material == _brush) return;

		// Only the material painted over is kept. A second stroke replaces it, so ReplaceLast
		// undoes one step at most.
		_lastTouched = cell.Material;
		cell.Material = _brush;
		Dirty = true;
		BenchChanged?.Invoke();
		Say("PAINTED - SAVE TO KEEP IT");
	}

	/// <summary>Repaints every cell still carrying the material the brush last painted over -
	/// one step, not a history.</summary>
	private void ReplaceLast()
	{
		// After a Revert, or after one use, there is nothing to replace.
		if (_lastTouched is not { } from) return;

		Repaint(from, _brush);
		_lastTouched = null;
	}

	private void DrawSwatch(float x, float y, MobMaterial material, bool armed, Action press)
	{
		var block = MobDesign.BlockOf(material);
		var colour = new Vector4(Blocks.Palette[(byte)block], 1f);

		bool hover = _asking == null && _w.Hovered(x, y, Swatch, Swatch);

		_w.Ui.Rect(x, y, Swatch, Swatch, colour);
		_w.Ui.RectOutline(x, y, Swatch, Swatch, armed ? 3f : 1f, armed ? Widgets.White : hover ? Widgets.Accent : Widgets.Border);

		if (_asking == null) _w.Hot(x, y, Swatch, Swatch, press);
	}

	/// <summary>Every cell that carried one material now carries the other.</summary>
	private void Repaint(MobMaterial from, MobMaterial to)
	{
		var design = Bench;
		if (design == null || from == to) return;

		int count = 0;
		foreach (var cell in design.Cells)
			if (cell.Material == from) { cell.Material = to; count++; }

		// If no cell carried the material, the design stays clean and nothing is announced.
		if (count == 0) return;

		Dirty = true;
		BenchChanged?.Invoke();
		Say(count + " CELLS REPAINTED - SAVE TO KEEP IT");
	}

	private bool Mine(MobBlueprint design) => _wardrobe.Mine.Any(m => string.Equals(m.Id, design.Id, StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// The well the figure stands in. No armour and no weapons: the wardrobe shows the cells
	/// and nothing else, and dragging inside this frame turns the figure.
	/// </summary>
	private void DrawBenchFrame(int width, int height)
	{
		var (cx, cy, cw, ch) = BenchWell(width, height);

		_w.Ui.Rect(cx, cy, cw, ch, Widgets.Fade(Widgets.Panel, 0.75f));
		_w.Ui.RectOutline(cx, cy, cw, ch, 1f, Widgets.Border);

		// The drag is turning THIS figure, so it listens inside this shape and nothing else.
		_turn.SetHole(cx, cy, cw, ch);

		_w.LabelCentred(cx + cw * 0.5f, cy + 12f, 1,
			"NO ARMOUR, NO WEAPONS - JUST YOU - DRAG TO TURN AND TIP, CLICK TO PAINT", Widgets.Dim);
	}

	// --------------------------------------------------------------- wardrobe

	private void DrawWardrobe(int width, int height)
	{
		float x = width - Margin - WardrobeW;
		float h = BodyH(height);

		_w.Ui.Rect(x, BodyY, WardrobeW, h, Widgets.Panel);
		_w.Ui.RectOutline(x, BodyY, WardrobeW, h, 1f, Widgets.Border);

		DrawTabs(x);

		var shelf = Shelf;

		if (shelf.Count == 0)
			_w.LabelCentred(x + WardrobeW * 0.5f, BodyY + 34f + 60f, 1,
				"NOTHING SAVED YET - PAINT ONE AND PRESS SAVE", Widgets.Dim);

		foreach (var (design, tx, ty, tw, th) in Tiles(width, height))
		{
			bool worn = string.Equals(design.Id, _wardrobe.ActiveId, StringComparison.OrdinalIgnoreCase);
			bool loaded = Bench != null && string.Equals(design.Id, Bench.Id, StringComparison.OrdinalIgnoreCase);
			bool hover = _asking == null && _w.Hovered(tx, ty, tw, TileHeight);

			_w.Ui.Rect(tx, ty, tw, TileHeight, hover ? Widgets.AccentWash : Widgets.Fade(Widgets.PanelLight, 0.8f));
			_w.Ui.RectOutline(tx, ty, tw, TileHeight, loaded ? 2f : 1f,
				hover ? Widgets.Accent : loaded ? Widgets.Accent : worn ? Widgets.GoodText : Widgets.Border);

			_w.LabelCentred(tx + tw * 0.5f, ty + th + 6f, 1, GmTools.Fit(design.Name.ToUpperInvariant(), 1, tw - 8f), Widgets.White);
			_w.LabelCentred(tx + tw * 0.5f, ty + th + 24f, 1,
				worn ? "WORN" : Mine(design) ? "YOURS" : "THE GAME'S", worn ? Widgets.GoodText : Widgets.Dim);

			if (_asking == null) _w.Hot(tx, ty, tw, TileHeight, () => Ask(design));
		}

		// A scroll track on the trailing edge.
		int totalRows = (shelf.Count + Columns - 1) / Columns;
		int visibleRows = Math.Max(1, (int)((BodyH(height) - 34f - 28f) / (TileHeight + TileGap)));
		// The scroll is clamped while drawing, because OnScroll only holds it at zero or above.
		// For example, 10 designs make 4 rows; with 2 rows visible the scroll stops at 2.
		_scroll = Math.Clamp(_scroll, 0, Math.Max(0, totalRows - visibleRows));
		if (totalRows > visibleRows)
		{
			GmTools.Track(_w, x + WardrobeW - 12f, BodyY + 34f + 28f, BodyH(height) - 34f - 36f, visibleRows, totalRows, _scroll);
			_w.LabelCentred(x + WardrobeW * 0.5f, BodyY + BodyH(height) - 18f, 1, "SCROLL FOR MORE", Widgets.Dim);
		}
	}

	private void DrawTabs(float gridX)
	{
		float w = (WardrobeW - TileGap * 3f) * 0.5f;
		Tab(gridX + TileGap, w, $"MINE ({_wardrobe.Mine.Count})", true);
		Tab(gridX + TileGap + w + TileGap, w, $"THE GAME'S ({_wardrobe.Starting.Count})", false);
	}

	private void Tab(float x, float w, string label, bool mine)
	{
		bool on = _showingMine == mine;
		bool hover = _asking == null && !on && _w.Hovered(x, BodyY + 4f, w, 28f);

		_w.Ui.Rect(x, BodyY + 4f, w, 28f, on ? Widgets.PanelLight : hover ? Widgets.AccentWash : Widgets.Fade(Widgets.Panel, 0.8f));
		_w.Ui.RectOutline(x, BodyY + 4f, w, 28f, on ? 2f : 1f, on ? Widgets.Accent : hover ? Widgets.Accent : Widgets.Border);
		_w.LabelCentred(x + w * 0.5f, BodyY + 13f, 1, label, on ? Widgets.White : Widgets.Dim);

		if (on || _asking != null) return;

		_w.Hot(x, BodyY + 4f, w, 28f, () => { _showingMine = mine; _scroll = 0; });
	}

	// ---------------------------------------------------------------- foot

	private void DrawFoot(int width, int height)
	{
		float y = FootY(height);

		// Save the look and wear it, or set the bench back to how it was.
		_w.Button(Margin, y, ToolsW, 32f, Dirty ? "SAVE AND WEAR IT" : "SAVED",
			() => Commit(), Widgets.Good, Dirty);

		// Only worth pressing once something has changed.
		_w.Button(Margin + ToolsW + Gutter, y, 220f, 32f, "REVERT",
			() => Revert(), null, Dirty);

		_w.Button(width - Margin - 220f, y, 220f, 32f, "BACK", () => Leave(), null, true);
	}

	// ---------------------------------------------------------- confirmation

	/// <summary>True while the screen is asking something and not accepting input anywhere else.</summary>
	public bool Asking => _asking != null;

	public void DrawModal(int width, int height)
	{
		if (_asking != null) DrawConfirm(width, height, _asking);
	}

	private void DrawConfirm(int width, int height, MobBlueprint asking)
	{
		_w.Ui.Rect(0, 0, width, height, new Vector4(0f, 0f, 0f, 0.55f));

		const float w = 620f, h = 220f;
		float x = (width - w) * 0.5f, y = (height - h) * 0.5f;

		_w.Ui.Rect(x, y, w, h, Widgets.Panel);
		_w.Ui.RectOutline(x, y, w, h, 1f, Widgets.Accent);

		_w.LabelCentred(x + w * 0.5f, y + 28f, 3, "OVERWRITE THE CURRENT DESIGN?", Widgets.White);
		_w.LabelCentred(x + w * 0.5f, y + 74f, 1,
			asking.Name.ToUpperInvariant() + " WOULD GO ON THE BENCH IN PLACE OF " + (Bench?.Name ?? "THE DEFAULT LOOK").ToUpperInvariant() + ".", Widgets.Dim);
		_w.LabelCentred(x + w * 0.5f, y + 98f, 1,
			"NOTHING IS WORN UNTIL YOU PRESS SAVE.", Widgets.Dim);

		_w.Button(x + 40f, y + h - 60f, 240f, 32f, "OVERWRITE", () => Apply(asking), Widgets.Good, true);
		_w.Button(x + w - 40f - 240f, y + h - 60f, 240f, 32f, "KEEP WHAT I HAVE", () => _asking = null, null, true);
	}

	// ------------------------------------------------------------ actions

	private MobBlueprint StartingPoint()
	{
		// The first starting design whose id contains "settler" comes first; otherwise the first
		// one. This is null when there are none.
		var design = _wardrobe.Starting.FirstOrDefault(d => d.Id.Contains("settler", StringComparison.OrdinalIgnoreCase))
			?? _wardrobe.Starting.FirstOrDefault();

		return design != null ? CharacterWardrobe.Copy(design, design.Id) : null;
	}

	private void Ask(MobBlueprint design)
	{
		var loaded = Bench;
		// Picking the design already on the bench asks nothing, so the paint on it cannot be
		// overwritten by accident.
		if (loaded != null && string.Equals(loaded.Id, design.Id, StringComparison.OrdinalIgnoreCase))
		{
			Say("THAT ONE IS ALREADY ON THE BENCH");
			return;
		}

		_asking = design;
	}

	private void Apply(MobBlueprint design)
	{
		_asking = null;

		// The bench holds a copy, so painting it leaves the shelf design unchanged until Commit.
		// Loading a design counts as unsaved even before any paint.
		Bench = CharacterWardrobe.Copy(design, design.Id);
		Dirty = true;
		BenchChanged?.Invoke();

		Say(design.Name.ToUpperInvariant() + " IS ON THE BENCH - SAVE TO WEAR IT");
	}

	private void Commit()
	{
		var design = Bench;
		if (design == null) return;

		// The wardrobe saves and wears it; what comes back is what the bench now holds.
		var worn = _wardrobe.Wear(design);

		Bench = worn;
		_cameInWearing = worn.Id;

		// The snapshot is a copy, so painting the bench after saving cannot change what Revert
		// restores.
		_openedWith = CharacterWardrobe.Copy(worn, worn.Id);
		Dirty = false;

		BenchChanged?.Invoke();
		Saved?.Invoke();
		Say("YOU ARE " + worn.Name.ToUpperInvariant());
	}

	private void Revert()
	{
		var design = _openedWith;
		Bench = design != null ? CharacterWardrobe.Copy(design, design.Id) : null;
		Dirty = false;
		_asking = null;
		_lastTouched = null;
		// Revert also puts the figure back to its unturned pose.
		_turn.Reset();

		BenchChanged?.Invoke();
		Say("BACK TO HOW YOU FOUND IT");
	}

	private void Forget(MobBlueprint design)
	{
		_wardrobe.Forget(design.Id);
		// Reloaded before the bench is replaced, so Active and Mine no longer hold the forgotten
		// design.
		_wardrobe.Load(GameLibrary);

		// If the forgotten design is the one worn on arrival, the arrival id is cleared.
		if (string.Equals(_cameInWearing, design.Id, StringComparison.OrdinalIgnoreCase))
			_cameInWearing = "";

		// The bench takes a copy of the wardrobe's active design as it is after the reload, and
		// may be null. Dirty is cleared so Leave will not revert to a look that was just
		// forgotten.
		var active = _wardrobe.Active;
		Bench = active != null ? CharacterWardrobe.Copy(active, active.Id) : null;
		_openedWith = active != null ? CharacterWardrobe.Copy(active, active.Id) : null;
		Dirty = false;
		BenchChanged?.Invoke();
		Saved?.Invoke();

		Say("FORGOT " + design.Name.ToUpperInvariant());
	}

	/// <summary>
	/// Leaving puts back whatever was last saved. Paint on the bench that was never saved is
	/// not worn.
	/// </summary>
	private void Leave()
	{
		// Revert runs before CloseRequested, so whoever handles the close sees the bench back at
		// the last saved look. A clean bench is left as it is.
		if (Dirty) Revert();

		CloseRequested?.Invoke();
	}
}
