using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>The Altar in the wilds - the second half of the relic pair.
/// Relics leave the Bag and abilities rise a tier per offering, judged by
/// <see cref="AltarRules"/>.</summary>
internal sealed class AltarScreen
{
    private readonly Widgets _w;
    private Player? _player;
    private string _where;

    public AltarScreen(Widgets widgets)
    {
        _w = widgets;
        _where = "";
        _status = "";
        ButtonsForChecks = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>When set, <see cref="Raise"/> hands the offering to this hook
    /// and answers optimistically; the real outcome is shown through
    /// <see cref="ShowAnswer"/> when it returns.
    ///
    /// <para>No hook (tests, offline) judges alone.</para></summary>
    public Func<string, bool>? Offer { get; set; }

    public event Action? CloseRequested;

    public bool IsOpen => _player != null;

    public string Status => _status;
    private string _status;
    private bool _statusGood;

    /// <summary>Set while an offering is out on the wire: it is irrevocable,
    /// so the confirm key must not fire twice until the round trip lands.</summary>
    private bool _waiting;

    /// <summary>The clicking rectangle of each rendered row, by ability -
    /// a test clicks what the player would, rather than rebuilding the
    /// geometry.</summary>
    internal Dictionary<string, (float X, float Y, float W, float H)> ButtonsForChecks { get; }

    internal (float X, float Y, float W, float H) WindowForChecks { get; private set; }

    public const float KeysIgnoredSeconds = 0.35f;
    public const float RowHeight = 52f;

    private float _age;
    private float _scroll;

    public void Open(Player? player, string where)
    {
        _player = player;
        _where = where;
        _age = 0f;
        _scroll = 0f;
        _status = "";
        // Opening always clears any pending wait and the old outcome line. Close leaves them as
        // they are.
        _waiting = false;
    }

    public void Close()
    {
        _player = null;
        ButtonsForChecks.Clear();
    }

    public void Update(float dt)
    {
        // Age counts only while the screen is open, and Open resets it, so the key guard starts
        // over on each opening.
        if (_player != null) _age += dt;
    }

    /// <summary>
    /// One wheel notch moves one row. A positive wheel value scrolls toward the top.
    /// </summary>
    public void OnScroll(float wheel)
        => _scroll = MathF.Max(0f, _scroll - wheel * RowHeight);

    public bool OnKeyDown(Key key)
    {
        if (_player == null) return false;

        // The key that opened this screen may still be down for a moment.
        if (_age >= KeysIgnoredSeconds && (key is Key.E or Key.Escape))
            CloseRequested?.Invoke();
        // Every key is consumed while open, so nothing behind the screen reacts.
        return true;
    }

    /// <summary>Offers the altar one of the player's abilities in exchange for
    /// one relic, optimistically (see <see cref="Offer"/>) where a hook is
    /// there; otherwise alone and decisively.</summary>
    public void Raise(string ability)
    {
        var player = _player;
        if (player == null || _waiting) return;

        var offer = Offer;
        if (offer != null)
        {
            // A true return means the offering is on its way, and Raise then refuses every ability
            // until ShowAnswer clears the flag. A false return leaves the status as it was.
            _waiting = offer(ability);
            if (_waiting)
            {
                _status = "THE ALTAR TAKES YOUR OFFERING...";
                _statusGood = true;
            }
            return;
        }

        var (outcome, tier) = AltarRules.Offer(player, ability);
        ShowAnswer(outcome, ability, tier);
    }

    /// <summary>Shows what the altar did - used both where it acted alone and
    /// to put back, over the optimistic answer, the outcome the hook returns.</summary>
    public void ShowAnswer(AltarOutcome outcome, string ability, int tier)
    {
        _waiting = false;
        _status = AltarRules.Line(outcome, ability, tier);
        // Only a raise shows in green and plays the unlock sound. Every other outcome shows in the
        // danger colour.
        _statusGood = outcome == AltarOutcome.Raised;

        if (outcome == AltarOutcome.Raised)
            Belnozo.Audio.Sfx.Play("ability_unlock", 0.7f, 1.0f);
    }

    public void Draw(int width, int height)
    {
        // This is rebuilt every frame so that rows scrolled out of view, or a closed screen, leave
        // no clickable rectangle behind.
        ButtonsForChecks.Clear();

        var player = _player;
        if (player == null) return;

        _w.Dimmer(width, height);

        const float border = 7f;
        const float pad = 22f;
        // The panel is 40% of the width, clamped to 460..760. For example, 1280 wide gives 512,
        // and 2560 wide gives 760.
        float panelW = Math.Clamp(width * 0.40f, 460f, 760f);
        float inner = panelW - (border + pad) * 2f;

        var learned = player.Learned.ToList();
        int carried = AltarRules.RelicsCarried(player);

        // A fixed header, a recessed list that scrolls, a fixed footer.
        const float HeaderH = 84f;
        const float FooterH = 73f + border;
        // The list is always at least one row tall, however short the window is.
        float listH = MathF.Max(RowHeight, height - 80f - (border + pad + HeaderH + FooterH));
        // An empty list still takes one row, to hold the "no ability" message.
        float listNeeds = learned.Count == 0 ? RowHeight : learned.Count * RowHeight;
        float listShown = MathF.Min(listNeeds, listH);

        float askH = border + pad + HeaderH + listShown + FooterH;
        float panelX = MathF.Floor((width - panelW) * 0.5f);
        // The panel is centred but never starts higher than 8 from the top. On a short window it
        // runs off the bottom instead.
        float panelY = MathF.Max(8f, MathF.Floor((height - askH) * 0.5f));
        WindowForChecks = (panelX, panelY, panelW, askH);

        CharacterTheme.WindowFrame(_w.Ui, panelX, panelY, panelW, askH);
        float centre = panelX + panelW * 0.5f;
        float iy = panelY + border + pad;

        _w.LabelCentred(centre, iy, 3, "THE ALTAR", CharacterTheme.Gold);
        iy += 29;

        var (ws, wl) = Widgets.Fit(_where.Length > 0 ? _where : "THE WILDS", inner, 1);
        _w.LabelCentred(centre, iy, ws, wl, CharacterTheme.Muted);
        iy += 23;

        var (js, jl) = Widgets.Fit(
            carried == 1
                ? "1 RELIC IN YOUR BAG - ONE RAISES AN ABILITY ONE TIER"
                : $"{carried} RELICS IN YOUR BAG - ONE RAISES AN ABILITY ONE TIER",
            inner, 2);
        // With no relics the count line is shown in the dimmed colour.
        _w.LabelCentred(centre, iy, js, jl, carried > 0 ? CharacterTheme.Text : CharacterTheme.Future);
        iy += 32;

        // ---- the abilities it can raise
        float lx = panelX + border + pad;
        float lw = inner;
        CharacterTheme.Recess(_w.Ui, lx, iy, lw, listShown, null, 3);

        if (learned.Count == 0)
        {
            var (ns, nl) = Widgets.Fit("YOU KNOW NO ABILITY YET - A BOSS MUST TEACH YOU ONE", lw - 20f, 2);
            _w.LabelCentred(centre, iy + MathF.Floor((RowHeight - BitmapFont.Height * ns) * 0.5f), ns, nl,
                CharacterTheme.Future);
        }
        else
        {
            float maxScroll = MathF.Max(0f, learned.Count * RowHeight - listShown);
            // OnScroll only keeps the offset at zero or above, so the upper limit is set here each
            // frame. For example, 5 abilities at 52 each shown in 156 allows a scroll of 260 - 156
            // = 104.
            _scroll = Math.Clamp(_scroll, 0f, maxScroll);

            for (int i = 0; i < learned.Count; i++)
            {
                float ry = iy + i * RowHeight - _scroll;
                // A row that is only partly inside the recess is not drawn at all, so no button
                // pokes past the list edge. The half-pixel allowance absorbs float error at exact
                // fits.
                if (ry < iy - 0.5f || ry + RowHeight > iy + listShown + 0.5f)
                    continue;
                DrawRow(player, learned[i], lx, ry, lw);
            }
        }
        iy += listShown + 16;

        // ---- the outcome, and how to leave
        if (_status.Length > 0)
        {
            var (ss, sl) = Widgets.Fit(_status, inner, 2);
            _w.LabelCentred(centre, iy, ss, sl, _statusGood ? CharacterTheme.Green : Widgets.DangerText);
        }
        iy += 28;

        _w.LabelCentred(centre, iy, 1, "ESC TO LEAVE", CharacterTheme.Future);
    }

    private void DrawRow(Player player, string ability, float x, float y, float w)
    {
        int tier = player.TierOf(ability);
        var outcome = AltarRules.Judge(player, ability);

        float iconY = y + 6;
        // An ability without its own icon shows the "locked" icon instead.
        if (!AbilityIcons.Draw(_w.Ui, ability, x + 10, iconY, 40f))
            AbilityIcons.Draw(_w.Ui, "locked", x + 10, iconY, 40f);

        float tx = x + 10 + 40 + 12;
        _w.Label(tx, y + 10, 2, AbilityTiers.NameOf(ability), CharacterTheme.Text);
        _w.Label(tx, y + 30, 1, $"TIER {tier} OF {AbilityTiers.MaxTier}",
            tier >= AbilityTiers.MaxTier ? CharacterTheme.Gold : CharacterTheme.Muted);

        float btnW = 200f;
        float bx = x + w - btnW - 10;
        float by = y + 9;

        if (tier >= AbilityTiers.MaxTier)
        {
            _w.LabelCentred(bx + btnW * 0.5f, by + 10f, 2, "HIGHEST TIER", CharacterTheme.Gold);
            return;
        }

        string label = $"RAISE TO TIER {tier + 1}";
        // Rows at the highest tier return before this line, so they never get a clicking
        // rectangle.
        ButtonsForChecks[ability] = (bx, by, btnW, 34f);

        // The rectangle is recorded above even when this branch is skipped. A check can therefore
        // click a row that cannot be raised, and Raise or the rules decide the result.
        if (outcome == AltarOutcome.Raised && !_waiting)
        {
            bool hot = _w.Hovered(bx, by, btnW, 34f);
            CharacterTheme.GoldButton(_w.Ui, bx, by, btnW, 34f, hot);
            _w.LabelCentred(bx + btnW * 0.5f, by + MathF.Floor((34f - BitmapFont.Height * 2) * 0.5f), 2,
                label, CharacterTheme.GoldInk);
            _w.Hot(bx, by, btnW, 34f, () => Raise(ability));
        }
        else
        {
            CharacterTheme.Raised(_w.Ui, bx, by, btnW, 34f);
            _w.LabelCentred(bx + btnW * 0.5f, by + MathF.Floor((34f - BitmapFont.Height * 2) * 0.5f), 2,
                label, CharacterTheme.Future);
        }
    }
}
