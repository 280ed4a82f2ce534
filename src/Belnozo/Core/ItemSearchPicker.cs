using System.Numerics;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// The filter box a player meant every list to have from the beginning.
/// Type one token and the shelf is the answer.
/// </summary>
public sealed class ItemSearchPicker
{
	private readonly Widgets _w;

	/// <summary>The longest text the box takes.</summary>
	public const int MaxQuery = 24;
	private const float RowHeight = 22;

	private int _scroll;
	private readonly List<(string Id, string Label)> _shown;
	private readonly Dictionary<string, Vector2> _rowsForChecks;

	public ItemSearchPicker(Widgets widgets)
	{
		_w = widgets;
		Query = "";
		_shown = new List<(string Id, string Label)>();
		_rowsForChecks = new Dictionary<string, Vector2>();
	}

	public string Query { get; private set; }

	/// <summary>What the needle has shown, as ids — for the search checks.</summary>
	internal IReadOnlyList<string> ShownForChecks => _shown.Select(row => row.Id).ToList();

	/// <summary>Where a shown row sits - the search tests read the cells the real draw made.</summary>
	internal Vector2? RowForChecks(string id) => _rowsForChecks.TryGetValue(id, out Vector2 centre) ? centre : null;

	/// <summary>Forget the needle, and the place in the shelf it was hunting.</summary>
	public void Reset()
	{
		Query = "";
		_scroll = 0;
	}

	/// <summary>One printable key. Spaces are accepted between words, one at a time.</summary>
	public void Type(char c)
	{
		// Control characters, backspace among them, are ignored here; Erase handles removal.
		if (char.IsControl(c) || Query.Length >= MaxQuery) return;
		// No leading space and no doubled spaces, so the query never holds an empty word.
		if (c == ' ' && (Query.Length == 0 || Query[^1] == ' ')) return;
		Query += c;
		// Any change to the query jumps back to the top, since the old scroll position belonged to
		// a different result list.
		_scroll = 0;
	}

	/// <summary>Backspace. False when there is nothing to take back.</summary>
	public bool Erase()
	{
		if (Query.Length == 0) return false;
		Query = Query[..^1];
		_scroll = 0;
		return true;
	}

	/// <summary>
	/// Only the sign of the delta counts, so one wheel step moves one row. Scrolling up lowers the
	/// offset; the upper bound is applied in Draw.
	/// </summary>
	public void Scroll(float delta) => _scroll = Math.Max(0, _scroll - MathF.Sign(delta));

	/// <summary>
	/// True when every word of the needle sits somewhere in the label or the id.
	/// </summary>
	internal static bool Matches(string query, string label, string id)
	{
		// An empty or all-space query has no words, so it matches every row.
		foreach (string word in query.Split(' ', StringSplitOptions.RemoveEmptyEntries))
		{
			if (!label.Contains(word, StringComparison.OrdinalIgnoreCase)
				&& !id.Contains(word, StringComparison.OrdinalIgnoreCase)) return false;
		}
		return true;
	}

	/// <summary>
	/// Filter and draw the shelf itself: the box, a result count, the rows that match.
	/// `marked` tints a row that is already in the list being built - a maker stocking
	/// the shop must see what a quick pick would add twice.
	/// </summary>
	public void Draw(float x, float y, float w, float h, IReadOnlyList<(string Id, string Label)> rows, Action<string> pick,
		Func<string, bool>? marked = null)
	{
		_w.Frame(x, y, w, h, new Vector4(0.07f, 0.08f, 0.11f, 0.99f));
		// An empty hot region over the whole panel presumably keeps clicks inside it from reaching
		// whatever lies beneath.
		_w.Hot(x, y, w, h, () => { });
		_shown.Clear();
	_rowsForChecks.Clear();
	foreach ((string Id, string Label) row in rows) if (Matches(Query, row.Label, row.Id)) _shown.Add(row);
		GmTools.Search(_w, x + 8, y + 8, w - 16, Query.Length > 0 ? Query.ToUpperInvariant() : "TYPE TO SEARCH",
			Query.Length > 0 ? $"{_shown.Count} OF {rows.Count}" : $"{rows.Count}", null, true);

		float listTop = y + 8 + 24 + 6;
		// At least one row always shows, even when the panel is too short for a full row.
		int visible = Math.Max(1, (int)((y + h - 28 - listTop) / RowHeight));
		// The scroll is clamped only here, once the match count is known, so Scroll can overshoot
		// until the next draw.
		_scroll = Math.Clamp(_scroll, 0, Math.Max(0, _shown.Count - visible));
		for (int i = _scroll; i < Math.Min(_shown.Count, _scroll + visible); i++)
		{
			(string id, string label) = _shown[i];
			float rowY = listTop + (i - _scroll) * RowHeight;
			bool isMarked = marked?.Invoke(id) == true;
			if (_w.Hovered(x + 4, rowY, w - 8, RowHeight)) _w.Ui.Rect(x + 4, rowY, w - 8, RowHeight, Widgets.PanelLight);
			else if (isMarked) _w.Ui.Rect(x + 4, rowY, w - 8, RowHeight, Widgets.AccentSelect);
			_w.Label(x + 10, rowY + 7, 1, label.ToUpperInvariant(), isMarked ? Widgets.Accent : Widgets.White);
			// The id is copied into a per-row local so each click closure picks its own row.
			string picked = id;
			_w.Hot(x + 4, rowY, w - 8, RowHeight, () => pick(picked));
	        // Row centres are recorded only for the rows actually drawn, so scrolled-off matches
	        // have no entry.
	        _rowsForChecks[id] = new Vector2(x + w * 0.5f, rowY + RowHeight * 0.5f);
		}
		if (_shown.Count > visible) _w.ScrollTrack(x + w - 10, listTop, visible * RowHeight, visible, _shown.Count, _scroll);

		// With no matches, the footer echoes the query; with more matches than fit, it shows a
		// 1-based range, e.g. "1-8 OF 30".
		string footing = _shown.Count == 0 ? $"NOTHING MATCHES \"{Query.ToUpperInvariant()}\" - BACKSPACE TO WIDEN"
			: _shown.Count > visible ? $"{_scroll + 1}-{Math.Min(_shown.Count, _scroll + visible)} OF {_shown.Count} - SCROLL FOR MORE" : "CLICK TO CHOOSE";
		_w.LabelCentred(x + w * 0.5f, y + h - 18, 1, footing, Widgets.Dim);
	}
}
