using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// The heads-up display over the world: the player's vitals and conditions, the hotbar and the
/// bound abilities, the place card, the prompt, the dials under the crosshair, and everything
/// that hangs in the world - creatures' bars, villagers' names, other players' plates, machines'
/// cards, quest marks and the notices on boards. It reads what the game hands it each frame and
/// keeps only the few clocks its own effects need.
/// </summary>
public sealed class Hud
{
    private readonly UiRenderer _ui;

    // The HUD's own clock, for the beats, bobs and fades no frame hands it.
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    // The moment the rage came on, for the ENRAGED! stamp, and whether it was on last frame.
    private float _rageWordAt = float.NegativeInfinity;
    private bool _wasEnraged;

    // The rage's burn at the screen's edges eases in and out rather than snapping.
    private float _rageGlow;
    private float _lastGlowAt;

    /// <summary>The burn's colour, shared by the vignette, the stamina bar and the strip.</summary>
    internal static readonly Vector4 RageHot = new(1f, 0.34f, 0.16f, 1f);

    /// <summary>The mining dial's lit segments.</summary>
    public static readonly Vector4 MiningTint = new(0.98f, 0.82f, 0.42f, 1f);

    private static readonly Vector4 QuestGold = new(1f, 0.84f, 0.3f, 1f);
    private static readonly Vector4 HealthRed = new(0.82f, 0.22f, 0.2f, 1f);
    private static readonly Vector4 StaminaGreen = new(0.36f, 0.78f, 0.42f, 1f);
    private static readonly Vector4 BossPurple = new(0.62f, 0.3f, 0.95f, 1f);

    /// <summary>How near a boss that has turned on the player takes the top of the screen, in voxels.</summary>
    public static readonly float BossBarRange = WorldScale.ToVoxels(24f);

    // Creatures wear their bars out to this distance; names and stars only nearer.
    private static readonly float CreatureBarRange = WorldScale.ToVoxels(48f);
    private static readonly float CreatureNameRange = WorldScale.ToVoxels(20f);
    private static readonly float VillagerPlateRange = WorldScale.ToVoxels(14f);
    private static readonly float RemotePlateRange = WorldScale.ToVoxels(40f);
    private static readonly float MarkRange = WorldScale.ToVoxels(48f);

    // A machine's card is whole to this distance and gone by the second.
    private static readonly float MachinePlateFull = WorldScale.ToVoxels(12f);
    private static readonly float MachinePlateGone = WorldScale.ToVoxels(28f);

    // The ring of each dial under the crosshair.
    private const int DialSegments = 48;
    private const float DialRadius = 30f;

    // The hotbar's squares.
    private const float BarSlot = 56f;
    private const float BarGap = 6f;

    private const float RageWordSeconds = 1.6f;

    public Hud(UiRenderer ui)
    {
        _ui = ui;
    }

    private float Now => (float)_clock.Elapsed.TotalSeconds;

    // ------------------------------------------------------------------ what the game hands it

    /// <summary>The villager with work for the player, who wears the question mark.</summary>
    public Villager? QuestGiver { get; set; }

    /// <summary>A point in the world a quest points at, marked when no giver carries the mark.</summary>
    public Vector3? QuestMarkAt { get; set; }

    /// <summary>The trailer's clean plate: the world and the vitals, no prompts, cards or marks.</summary>
    public bool CleanPlate { get; set; }

    /// <summary>The storage chests in sight that wear an icon, and the icon's name.</summary>
    public List<(Vector3 At, string Icon)> ChestMarks { get; } = new();

    /// <summary>Where a town's book posts stand, marked with the blueprint's seal.</summary>
    public List<Vector3> BlueprintMarks { get; } = new();

    /// <summary>The tops of the town boards near the player, marked with a notice.</summary>
    public List<Vector3> BoardMarks { get; } = new();

    /// <summary>The nearest oven while something is on its fire: where, how far along, and what it says.</summary>
    public (Vector3 At, float Progress, string Stage)? Oven { get; set; }

    /// <summary>The rock being mined, while a job runs; its dial takes the crosshair.</summary>
    public MiningReading? MiningUnderway { get; set; }

    /// <summary>The standing crop under the crosshair, if any.</summary>
    public CropReading? CropUnderCrosshair { get; set; }

    /// <summary>Whether the reticle (and the dials with it) is put away, as while fishing.</summary>
    public bool HideReticle { get; set; }

    /// <summary>The card naming the player's homestead as he walks onto it.</summary>
    public TitleCard? LandCard { get; set; }

    /// <summary>Whether homestead land can be bought here: offline, or online where the host opens it.</summary>
    public bool LandOpen { get; set; } = true;

    /// <summary>A line under the death screen's own, when a story holds the death.</summary>
    public string? DeathNote { get; set; }

    /// <summary>The voice chat's state, shown at the corner while it matters.</summary>
    public VoiceMark VoiceMark { get; set; }

    /// <summary>Whether the snack's square stands beside the bar (offline only).</summary>
    public bool SnackShown { get; set; }

    /// <summary>The bar's cell a lesson points at, or -1.</summary>
    public int LessonBarCell { get; set; } = -1;

    /// <summary>The game's clock, for the lesson's pulse.</summary>
    public float LessonClock { get; set; }

    /// <summary>How strongly the SAVED note shows, 0 to 1.</summary>
    public float AutosaveNote { get; set; }

    /// <summary>Footage mode: whether the vitals stay on screen.</summary>
    public bool FootageVitals { get; set; }

    /// <summary>Footage mode: no label and no caption, only the picture.</summary>
    public bool FootagePlain { get; set; }

    /// <summary>Footage mode: the clip's name and tier, written at the top.</summary>
    public string FootageLabel { get; set; } = "";

    /// <summary>Footage mode: the tier's line, written under the picture.</summary>
    public string FootageCaption { get; set; } = "";

    // ------------------------------------------------------------------ the frame

    /// <summary>
    /// Draws the whole HUD for one frame of play.
    /// </summary>
    public void Draw(int width, int height, Player player, EntityManager entities, Camera camera, VoxelWorld world,
        double fps, float respawnTimer, TitleCard card, string? prompt, int coins, IReadOnlyList<Villager>? villagers,
        Vehicle? riding, IEnumerable<(Vector3 At, string Name)> signs, IReadOnlyList<LiveTutorial> tutorials,
        DungeonFeature? inside, string? saveRefusal, string? worldBossPlace, IReadOnlyCollection<RemotePlayer>? remotes,
        IReadOnlyList<Vehicle>? machines)
    {
        bool footage = FootageLabel.Length > 0;
        DrawDazeVignette(width, height, player);
        DrawRageVignette(width, height, player);
        DrawDamageVignette(width, height, player);

        if (footage)
        {
            DrawFootage(width, height, player);
            return;
        }

        DrawWorldOverlays(width, height, camera, entities, villagers ?? [], remotes, machines);
        if (!CleanPlate)
        {
            DrawMarks(width, height, camera, villagers ?? []);
            DrawSigns(width, height, camera, signs);
            DrawOven(width, height, camera);
            DrawTutorials(width, height, camera, tutorials);
        }
        DrawDizzyStars(width, height, camera, player);

        if (BossOnShow(entities.Mobs, player) is { } boss) DrawBossBar(width, boss);

        DrawIntro(width, height, player);
        DrawCoins(width, coins);
        DrawWherePanel(width, height, world, player, inside?.Name ?? worldBossPlace);
        DrawHotbar(width, height, player);
        if (riding is not null) DrawFlightPanel(width, height, riding);
        if (saveRefusal is not null) DrawRefusal(width, saveRefusal);
        DrawVoice(width, height);
        DrawAutosave(width, height);
        _ui.Text(8f, height - 14f, 1, Widgets.Fade(Widgets.Dim, 0.6f), $"FPS {fps:0}");

        if (player.IsAlive)
        {
            DrawCrosshair(width, height);
            DrawCropDial(width, height);
            DrawMiningDial(width, height);
            if (!CleanPlate) DrawPrompt(width, height, prompt);
        }

        DrawTitleCard(width, height, card);
        if (LandCard is { } land) DrawLandCard(width, height, land);

        if (!player.IsAlive) DrawDeath(width, height, respawnTimer);
    }

    // ------------------------------------------------------------------ screen edges

    /// <summary>The daze closes the screen in from its edges, a tunnel as deep as the daze.</summary>
    private void DrawDazeVignette(int width, int height, Player player)
    {
        float amount = player.IsAlive ? player.DazeAmount : 0f;
        if (amount <= 0f) return;
        EdgeWash(width, height, new Vector4(0.02f, 0.02f, 0.04f, 1f), 0.55f + 0.4f * amount, 0.08f + 0.22f * amount);
    }

    /// <summary>
    /// The rage burns at the edges over a faint red wash, in time with a heartbeat, easing in as the
    /// rage comes and out as it goes.
    /// </summary>
    private void DrawRageVignette(int width, int height, Player player)
    {
        bool burning = player.Enraged && player.IsAlive;
        float now = Now;
        float dt = Math.Clamp(now - _lastGlowAt, 0f, 0.25f);
        _lastGlowAt = now;
        // Half a second to come on fully, a second to go.
        _rageGlow = burning ? MathF.Min(1f, _rageGlow + dt * 2f) : MathF.Max(0f, _rageGlow - dt);
        if (_rageGlow <= 0f) return;
        float beat = RageBeat();
        _ui.Rect(0, 0, width, height, Widgets.Fade(RageHot, 0.06f * _rageGlow));
        EdgeWash(width, height, RageHot, (0.22f + 0.18f * beat) * _rageGlow, 0.1f + 0.03f * beat);
    }

    /// <summary>A hit's red flash at the edges, over the rage's burn.</summary>
    private void DrawDamageVignette(int width, int height, Player player)
    {
        float flash = Math.Clamp(player.DamageFlash, 0f, 1f);
        if (flash <= 0f) return;
        EdgeWash(width, height, new Vector4(0.75f, 0.05f, 0.04f, 1f), 0.5f * flash, 0.12f);
    }

    /// <summary>Bands of colour from each edge inward, strongest at the edge.</summary>
    private void EdgeWash(int width, int height, Vector4 colour, float strength, float depthShare)
    {
        const int bands = 8;
        float depth = MathF.Min(width, height) * depthShare;
        float band = depth / bands;
        for (int i = 0; i < bands; i++)
        {
            var tint = Widgets.Fade(colour, strength * (1f - i / (float)bands) / bands * 2f);
            float inset = i * band;
            _ui.Rect(inset, inset, width - 2 * inset, band, tint);
            _ui.Rect(inset, height - inset - band, width - 2 * inset, band, tint);
            _ui.Rect(inset, inset + band, band, height - 2 * inset - 2 * band, tint);
            _ui.Rect(width - inset - band, inset + band, band, height - 2 * inset - 2 * band, tint);
        }
    }

    /// <summary>A heartbeat, 0 between beats and 1 at the beat's peak: two knocks a second.</summary>
    private float RageBeat()
    {
        float t = Now * 1.2f % 1f;
        float knock = MathF.Exp(-t * 9f);
        float echo = t > 0.22f ? 0.6f * MathF.Exp(-(t - 0.22f) * 11f) : 0f;
        return Math.Clamp(knock + echo, 0f, 1f);
    }

    /// <summary>
    /// ENRAGED! stamped across the screen as the rage comes on, drawn over the letterbox when
    /// <paramref name="show"/> is set. The stamp is timed whether it shows or not, so a rage that
    /// comes while a screen is open does not stamp late.
    /// </summary>
    public void DrawRageWord(int width, int height, Player player, bool show)
    {
        float now = Now;
        bool enraged = player.Enraged && player.IsAlive;
        if (enraged && !_wasEnraged) _rageWordAt = now;
        _wasEnraged = enraged;
        if (!show) return;
        float age = now - _rageWordAt;
        if (!(age >= 0f && age < RageWordSeconds)) return;
        // In hard and large, then settling, then fading over the last half second.
        float alpha = Math.Clamp((RageWordSeconds - age) / 0.5f, 0f, 1f);
        float scale = 6f + 3f * MathF.Max(0f, 1f - age / 0.18f);
        float cx = width * 0.5f, cy = height * 0.3f;
        _ui.TextCentredScaled(cx, cy, scale, Widgets.Fade(RageHot, alpha), "ENRAGED!");
    }

    // ------------------------------------------------------------------ the player's corner

    /// <summary>The player's own strip at the top left: health, stamina and what is laid on him.</summary>
    public void DrawIntro(int width, int height, Player player)
    {
        const float x = 16f, y = 16f;
        float w = MathF.Min(260f, width * 0.3f);
        DrawHealth(x, y, w, player);
        DrawStamina(x, y + 24f, w, player);
        _ui.TextShadowed(x + w + 10f, y + 2f, 2, Widgets.White, "LVL " + player.Level);
        DrawStatusStrip(x, y + 42f, width - 2 * x, player);
    }

    private void DrawHealth(float x, float y, float w, Player player)
    {
        float share = player.MaxHealth <= 0f ? 0f : Math.Clamp(player.Health / player.MaxHealth, 0f, 1f);
        _ui.Rect(x, y, w, 18f, Widgets.Fade(Widgets.Shade, 0.85f));
        _ui.Rect(x + 2f, y + 2f, (w - 4f) * share, 14f, HealthRed);
        _ui.RectOutline(x, y, w, 18f, 1f, Widgets.Border);
        string reading = $"{MathF.Ceiling(MathF.Max(0f, player.Health)):0} / {player.MaxHealth:0}";
        _ui.TextShadowed(x + 6f, y + 6f, 1, Widgets.White, reading);
    }

    private void DrawStamina(float x, float y, float w, Player player)
    {
        float share = player.MaxStamina <= 0f ? 0f : Math.Clamp(player.Stamina / player.MaxStamina, 0f, 1f);
        var fill = StaminaGreen;
        // The rage burns the bar full in its own colour, beating with the vignette.
        if (player.Enraged)
        {
            float beat = RageBeat();
            fill = Vector4.Lerp(RageHot, new Vector4(1f, 0.8f, 0.45f, 1f), beat * 0.5f);
            share = 1f;
        }
        _ui.Rect(x, y, w, 10f, Widgets.Fade(Widgets.Shade, 0.85f));
        _ui.Rect(x + 2f, y + 2f, (w - 4f) * share, 6f, fill);
        _ui.RectOutline(x, y, w, 10f, 1f, Widgets.Border);
    }

    /// <summary>One chip for each condition laid on the player, with its seconds left.</summary>
    private void DrawStatusStrip(float x, float y, float room, Player player)
    {
        float cursor = x;
        foreach (var group in player.Statuses.GroupBy(s => s.Kind))
        {
            float left = group.Max(s => s.Remaining);
            string text = $"{StatusName(group.Key)} {MathF.Ceiling(left):0}S";
            float chip = BitmapFont.Measure(text, 1) + 12f;
            if (cursor + chip > x + room) break;
            var tint = StatusTint(group.Key);
            _ui.Rect(cursor, y, chip, 15f, Widgets.Fade(Widgets.Shade, 0.8f));
            _ui.Rect(cursor, y, 2f, 15f, tint);
            _ui.Text(cursor + 7f, y + 4f, 1, tint, text);
            cursor += chip + 6f;
        }
    }

    private static string StatusName(StatusKind kind) => kind switch
    {
        StatusKind.Enraged => "ENRAGED",
        StatusKind.Slowed => "SLOWED",
        StatusKind.Poisoned => "POISONED",
        StatusKind.Burning => "BURNING",
        StatusKind.Digesting => "DIGESTING",
        StatusKind.Skeletal => "BONES",
        StatusKind.Bleed => "BLEEDING",
        StatusKind.Burn => "BURNT",
        StatusKind.Chill => "CHILLED",
        _ => kind.ToString().ToUpperInvariant(),
    };

    private static Vector4 StatusTint(StatusKind kind) => kind switch
    {
        StatusKind.Enraged => RageHot,
        StatusKind.Slowed or StatusKind.Chill => Widgets.Accent,
        StatusKind.Poisoned => new Vector4(0.55f, 0.85f, 0.3f, 1f),
        StatusKind.Burning or StatusKind.Burn => Widgets.WarnText,
        StatusKind.Bleed => Widgets.DangerText,
        StatusKind.Digesting => Widgets.GoodText,
        _ => Widgets.Dim,
    };

    private void DrawCoins(int width, int coins)
    {
        string text = coins.ToString("N0", CultureInfo.InvariantCulture);
        float w = BitmapFont.Measure(text, 2);
        float x = width - 16f - w;
        Icons.Draw(_ui, Icon.Coin, x - 22f, 17f, 16f, CharacterTheme.Gold);
        _ui.TextShadowed(x, 18f, 2, CharacterTheme.Gold, text);
    }

    // ------------------------------------------------------------------ the place card

    /// <summary>The place card at the bottom left: where the player is, its tier, and what he holds.</summary>
    public static (float X, float Y, float W, float H) WherePanelRect(int width, int height)
    {
        // Never narrower than a long weapon name needs at the smallest scale.
        float w = Math.Clamp(width * 0.22f, 260f, 340f);
        const float h = 96f;
        return (16f, height - 16f - h, w, h);
    }

    /// <summary>
    /// Draws the place card: the place (a dungeon's or a fight's name over the ring's), the tier and
    /// its levels, and the held item with its numbers - every word kept inside the card's edge.
    /// </summary>
    public void DrawWherePanel(int width, int height, VoxelWorld world, Player player, string? place)
    {
        var (x, y, w, h) = WherePanelRect(width, height);
        _ui.Rect(x, y, w, h, Widgets.Panel);
        _ui.RectOutline(x, y, w, h, 1f, Widgets.Border);
        float room = w - 24f;
        int px = (int)MathF.Floor(player.Position.X), pz = (int)MathF.Floor(player.Position.Z);
        string where = place ?? (WorldRings.Count > 0 ? WorldRings.NameOf(WorldRings.RingAt(px, pz)) : "OPEN COUNTRY");
        var (whereScale, whereText) = Widgets.Fit(where.ToUpperInvariant(), room, 2);
        _ui.TextShadowed(x + 12f, y + 10f, whereScale, Widgets.White, whereText);
        if (WorldRings.Count > 0)
        {
            int tier = World.WorldRings.TierAt(px, pz);
            var (lo, hi) = WorldRings.LevelsForTier(tier);
            var (tierScale, tierText) = Widgets.Fit($"TIER {tier} - LEVELS {lo}-{hi}", room, 1);
            _ui.Text(x + 12f, y + 30f, tierScale, Widgets.Dim, tierText);
        }
        DrawHeld(x + 12f, y + 48f, room, player);
    }

    private void DrawHeld(float x, float y, float room, Player player)
    {
        var held = player.Wielded;
        bool deed = Items.LandDeeds.Is(held);
        Icons.Draw(_ui, deed ? Icon.Deed : Icon.Weapon, x, y + 1f, 12f, Widgets.Dim);
        var (nameScale, name) = Widgets.Fit(held is null ? "UNARMED" : held.Name.ToUpperInvariant(), room - 20f, 2);
        _ui.TextShadowed(x + 18f, y, nameScale, held is null ? Widgets.Dim : held.Rarity.Colour(), name);
        float lineY = y + 7 * nameScale + 8f;
        bool pole = Items.Tackle.IsPole(held);
        if (deed)
        {
            var (deedScale, deedLine) = Widgets.Fit(Items.LandDeeds.HeldLine, room, 1);
            _ui.Text(x, lineY, deedScale, Widgets.GoodText, deedLine);
            return;
        }
        if (pole)
        {
            var bait = Items.Tackle.Choose(player.Inventory, null, player.Attributes.Fishing);
            string baitLine = bait is { } quality
                ? $"BAIT {Items.Tackle.ShortName(quality).ToUpperInvariant()} x{Items.Tackle.Count(player.Inventory, quality)}"
                : "NO BAIT";
            var (baitScale, baitText) = Widgets.Fit(baitLine, room, 1);
            _ui.Text(x, lineY, baitScale, bait is null ? Widgets.WarnText : Widgets.Dim, baitText);
            return;
        }
        var (statScale, stats) = Widgets.Fit(HeldLine(player.Equipment.StatsFor(held)), room, 1);
        _ui.Text(x, lineY, statScale, Widgets.Dim, stats);
    }

    /// <summary>The hand's numbers as the place card writes them: damage, speed and reach.</summary>
    public static string HeldLine(StatBlock stats) =>
        $"DMG {ItemFacts.Format(StatKind.Damage, stats[StatKind.Damage])}  " +
        $"SPD {ItemFacts.Format(StatKind.AttackSpeed, stats[StatKind.AttackSpeed])}  " +
        $"REACH {ItemFacts.Format(StatKind.Reach, stats[StatKind.Reach])}";

    // ------------------------------------------------------------------ the hotbar

    private void DrawHotbar(int width, int height, Player player)
    {
        float barW = Hotbar.Slots * BarSlot + (Hotbar.Slots - 1) * BarGap;
        float x0 = width * 0.5f - barW * 0.5f;
        float y = height - 16f - BarSlot;
        if (SnackShown)
        {
            float sx = x0 - BarSlot - BarGap * 3f;
            DrawBarSquare(sx, y, false, false);
            if (player.Snack is { } snack) ItemIcon.Draw(_ui, sx + 6f, y + 6f, BarSlot - 12f, snack);
            _ui.Text(sx + 4f, y + 4f, 1, Widgets.Dim, "SNACK");
        }
        for (int i = 0; i < Hotbar.Slots; i++)
        {
            float x = x0 + i * (BarSlot + BarGap);
            bool selected = i == player.Hotbar.SelectedIndex;
            DrawBarSquare(x, y, selected, i == LessonBarCell);
            if (player.Hotbar[i] is { } item)
            {
                ItemIcon.Draw(_ui, x + 6f, y + 6f, BarSlot - 12f, item);
                if (item.Stackable)
                {
                    string count = item.Count.ToString(CultureInfo.InvariantCulture);
                    _ui.TextShadowed(x + BarSlot - 5f - BitmapFont.Measure(count, 1), y + BarSlot - 12f, 1, Widgets.White, count);
                }
            }
            _ui.Text(x + 4f, y + 4f, 1, selected ? CharacterTheme.Gold : Widgets.Dim, (i + 1).ToString(CultureInfo.InvariantCulture));
        }
        float ax = x0 + barW + BarGap * 3f;
        if (player.SkillQ.Length > 0)
        {
            DrawAbilitySlot(ax, y, BarSlot, "Q", player.SkillQ, player);
            ax += BarSlot + BarGap;
        }
        if (player.SkillF.Length > 0) DrawAbilitySlot(ax, y, BarSlot, "F", player.SkillF, player);
    }

    private void DrawBarSquare(float x, float y, bool selected, bool lesson)
    {
        _ui.Rect(x, y, BarSlot, BarSlot, Widgets.Fade(Widgets.Panel, 0.82f));
        _ui.RectOutline(x, y, BarSlot, BarSlot, selected ? 2f : 1f, selected ? CharacterTheme.Gold : Widgets.Border);
        if (lesson)
        {
            // The lesson's cell pulses, so the eye finds it on a full bar.
            float pulse = 0.5f + 0.5f * MathF.Sin(LessonClock * 6f);
            _ui.RectOutline(x - 3f, y - 3f, BarSlot + 6f, BarSlot + 6f, 2f, Widgets.Fade(QuestGold, 0.4f + 0.6f * pulse));
        }
    }

    /// <summary>
    /// A bound ability's square: its icon (or its name, for one with no drawing), its key, and the
    /// cooldown closing over it.
    /// </summary>
    public void DrawAbilitySlot(float x, float y, float size, string key, string skillId, Player player)
    {
        float cooling = player.CooldownOf(skillId);
        _ui.Rect(x, y, size, size, Widgets.Fade(Widgets.Panel, 0.82f));
        _ui.RectOutline(x, y, size, size, 1f, Widgets.Border);
        float inset = size * 0.14f;
        if (!AbilityIcons.Draw(_ui, skillId, x + inset, y + inset, size - 2f * inset, cooling > 0f))
        {
            var (scale, name) = Widgets.Fit(skillId.ToUpperInvariant(), size - 8f, 2);
            _ui.Text(x + (size - BitmapFont.Measure(name, scale)) * 0.5f, y + (size - 7f * scale) * 0.5f, scale, Widgets.Dim, name);
        }
        if (cooling > 0f)
        {
            string seconds = MathF.Ceiling(cooling).ToString("0", CultureInfo.InvariantCulture);
            _ui.Rect(x + 1f, y + 1f, size - 2f, size - 2f, Widgets.Fade(Widgets.Shade, 0.5f));
            _ui.Text(x + (size - BitmapFont.Measure(seconds, 2)) * 0.5f, y + size * 0.5f - 7f, 2, Widgets.White, seconds);
        }
        _ui.Text(x + 4f, y + 4f, 1, CharacterTheme.Gold, key);
    }

    // ------------------------------------------------------------------ the crosshair and its dials

    private void DrawCrosshair(int width, int height)
    {
        if (HideReticle) return;
        float cx = width * 0.5f, cy = height * 0.5f;
        var ink = Widgets.Fade(Widgets.White, 0.85f);
        _ui.Rect(cx - 1f, cy - 7f, 2f, 5f, ink);
        _ui.Rect(cx - 1f, cy + 2f, 2f, 5f, ink);
        _ui.Rect(cx - 7f, cy - 1f, 5f, 2f, ink);
        _ui.Rect(cx + 2f, cy - 1f, 5f, 2f, ink);
    }

    /// <summary>The dials' centre and ring radius on a screen: round the crosshair.</summary>
    public static (float X, float Y, float Radius) DialPlace(int width, int height) => (width * 0.5f, height * 0.5f, DialRadius);

    /// <summary>Seconds as the mining dial writes them, to a tenth.</summary>
    public static string MiningLeftWords(float seconds) =>
        MathF.Max(0f, seconds).ToString("0.0", CultureInfo.InvariantCulture) + "S";

    /// <summary>The mining dial round the crosshair: the share of the job lit, the rock, and the seconds left.</summary>
    public void DrawMiningDial(int width, int height)
    {
        if (HideReticle || MiningUnderway is not { } mining) return;
        var (cx, cy, radius) = DialPlace(width, height);
        DrawRing(cx, cy, radius, mining.Done, MiningTint, Widgets.Fade(Widgets.Border, .7f));
        _ui.TextCentred(cx, cy - radius - 24f, 2, Widgets.White, mining.Rock.ToUpperInvariant());
        _ui.TextCentred(cx, cy + radius + 10f, 2, Widgets.Dim, MiningLeftWords(mining.SecondsLeft));
    }

    /// <summary>
    /// The crop dial round the crosshair: a growing crop's time to ripeness, a ripe one's RIPE and,
    /// where it can rot, the time it has. A mining job takes its place.
    /// </summary>
    public void DrawCropDial(int width, int height)
    {
        if (HideReticle || MiningUnderway is not null || CropUnderCrosshair is not { } crop) return;
        var (cx, cy, radius) = DialPlace(width, height);
        bool rotting = crop.Ripe && crop.RotsIn is not null;
        float share = rotting ? crop.Fresh : crop.Grown;
        var lit = rotting ? RotTint(crop.Fresh) : crop.Ripe ? Widgets.GoodText : Widgets.Accent;
        DrawRing(cx, cy, radius, share, lit, Widgets.Fade(Widgets.Border, .45f));
        _ui.TextCentred(cx, cy - radius - 24f, 2, Widgets.White, crop.Kind.ToString().ToUpperInvariant());
        if (!crop.Ripe)
        {
            int left = (int)MathF.Ceiling(MathF.Max(0f, crop.Remaining));
            _ui.TextCentred(cx, cy + radius + 10f, 2, Widgets.Dim, $"{left / 60}:{left % 60:00}");
            return;
        }
        _ui.TextCentred(cx, cy + radius + 10f, 2, Widgets.GoodText, "RIPE");
        if (crop.RotsIn is { } rotsIn)
            _ui.TextCentred(cx, cy + radius + 30f, 1, RotTint(crop.Fresh), RotWords(rotsIn));
    }

    // A ring of segments round a centre, the first share of them lit, clockwise from the top.
    private void DrawRing(float cx, float cy, float radius, float share, Vector4 lit, Vector4 unlit)
    {
        int on = (int)MathF.Round(Math.Clamp(share, 0f, 1f) * DialSegments);
        for (int i = 0; i < DialSegments; i++)
        {
            float angle = -MathF.PI * 0.5f + i * MathF.Tau / DialSegments;
            float x = cx + MathF.Cos(angle) * radius, y = cy + MathF.Sin(angle) * radius;
            _ui.Rect(x - 2f, y - 2f, 4f, 4f, i < on ? lit : unlit);
        }
    }

    /// <summary>A ripe crop's time to rot: hours and minutes, and minutes and seconds in its last hour.</summary>
    public static string RotWords(float seconds)
    {
        int total = (int)MathF.Ceiling(MathF.Max(0f, seconds));
        if (total >= 3600) return $"ROTS IN {total / 3600}H {total % 3600 / 60:00}M";
        return $"ROTS IN {total / 60}M {total % 60:00}S";
    }

    /// <summary>How fresh a ripe crop is, as a colour: green, then amber, then red.</summary>
    public static Vector4 RotTint(float fresh) =>
        fresh >= 0.5f ? Widgets.GoodText : fresh >= 0.2f ? Widgets.WarnText : Widgets.DangerText;

    /// <summary>The line saying what E does here. Empty while mining: the dial says it.</summary>
    private void DrawPrompt(int width, int height, string? prompt)
    {
        if (string.IsNullOrEmpty(prompt)) return;
        float w = BitmapFont.Measure(prompt, 2) + 28f;
        float x = width * 0.5f - w * 0.5f, y = height * 0.62f;
        _ui.Rect(x, y, w, 30f, Widgets.Fade(Widgets.Panel, 0.85f));
        _ui.RectOutline(x, y, w, 30f, 1f, Widgets.Border);
        _ui.TextCentred(width * 0.5f, y + 8f, 2, Widgets.White, prompt);
    }

    // ------------------------------------------------------------------ cards

    private void DrawTitleCard(int width, int height, TitleCard card)
    {
        if (card.Text is not { } text || card.Alpha <= 0f) return;
        var (scale, line) = Widgets.Fit(text.ToUpperInvariant(), width - 40f, 5, 2);
        _ui.TextCentred(width * 0.5f, height * 0.22f, scale, Widgets.Fade(Widgets.White, card.Alpha), line);
    }

    // The homestead's card hangs under the village's, in the land's own colour.
    private void DrawLandCard(int width, int height, TitleCard land)
    {
        if (land.Text is not { } text || land.Alpha <= 0f) return;
        var (scale, line) = Widgets.Fit(text.ToUpperInvariant(), width - 40f, 3, 1);
        _ui.TextCentred(width * 0.5f, height * 0.22f + 52f, scale, Widgets.Fade(MapScreen.LandTeal, land.Alpha), line);
    }

    /// <summary>
    /// A prop's lesson card, hung above the prop's top (<paramref name="top"/>) or under its foot
    /// (<paramref name="bottom"/>) where there is no room above, and kept on the screen.
    /// </summary>
    public void DrawTutorialCard(int width, int height, float x, float top, float bottom, Tutorial tip)
    {
        float w = MathF.Min(440f, width - 16f);
        float inner = w - 24f;
        var lines = QuestText.Wrap(tip.Body, inner, 1);
        var (titleScale, title) = Widgets.Fit(tip.Title, inner, 2);
        float h = 12f + 7 * titleScale + 10f + lines.Count * 12f + 10f + 14f + 12f;
        float left = Math.Clamp(x - w * 0.5f, 8f, MathF.Max(8f, width - 8f - w));
        float y = top - 12f - h;
        if (y < 8f) y = MathF.Min(bottom + 12f, height - 8f - h);
        y = MathF.Max(8f, y);
        _ui.Rect(left, y, w, h, Widgets.Panel);
        _ui.RectOutline(left, y, w, h, 1f, Widgets.Accent);
        float cursor = y + 12f;
        _ui.TextShadowed(left + 12f, cursor, titleScale, Widgets.White, title);
        cursor += 7 * titleScale + 10f;
        foreach (string line in lines)
        {
            _ui.Text(left + 12f, cursor, 1, Widgets.Dim, line);
            cursor += 12f;
        }
        cursor += 10f;
        _ui.Text(left + 12f, cursor, 2, Widgets.Accent, tip.Key);
    }

    private void DrawTutorials(int width, int height, Camera camera, IReadOnlyList<LiveTutorial> tutorials)
    {
        foreach (var live in tutorials)
        {
            var above = live.At + new Vector3(0f, live.Half.Y, 0f);
            var below = live.At - new Vector3(0f, live.Half.Y, 0f);
            if (!Project(live.At, camera.ViewProjection, width, height, out var at, out _)) continue;
            float top = Project(above, camera.ViewProjection, width, height, out var up, out _) ? up.Y : at.Y;
            float bottom = Project(below, camera.ViewProjection, width, height, out var down, out _) ? down.Y : at.Y;
            DrawTutorialCard(width, height, at.X, top, bottom, live.Tip);
            // One card at a time: the first is the nearest the game found.
            break;
        }
    }

    private void DrawRefusal(int width, string refusal)
    {
        float w = BitmapFont.Measure(refusal, 2) + 32f;
        float x = width * 0.5f - w * 0.5f;
        _ui.Rect(x, 32f, w, 34f, Widgets.Fade(Widgets.Danger, 0.85f));
        _ui.TextCentred(width * 0.5f, 42f, 2, Widgets.White, refusal);
    }

    private void DrawVoice(int width, int height)
    {
        if (VoiceMark == VoiceMark.None) return;
        var (x, y, _, _) = WherePanelRect(width, height);
        bool failed = VoiceMark == VoiceMark.MicrophoneFailed;
        var tint = failed ? Widgets.DangerText : Widgets.GoodText;
        _ui.Rect(x, y - 26f, 10f, 10f, tint);
        _ui.Text(x + 16f, y - 24f, 1, tint, failed ? "NO MICROPHONE" : "TALKING");
    }

    private void DrawAutosave(int width, int height)
    {
        if (AutosaveNote <= 0f) return;
        _ui.TextShadowed(width - 16f - BitmapFont.Measure("SAVED", 2), height - 32f, 2,
            Widgets.Fade(Widgets.Dim, AutosaveNote), "SAVED");
    }

    private void DrawDeath(int width, int height, float respawnTimer)
    {
        _ui.Rect(0, 0, width, height, new Vector4(0.12f, 0f, 0f, 0.45f));
        _ui.TextCentred(width * 0.5f, height * 0.36f, 6, Widgets.DangerText, "YOU DIED");
        // The timer counts the seconds lain dead; the game stands the captain up once it passes three.
        string wait = respawnTimer < 3f ? $"BACK IN {MathF.Ceiling(3f - respawnTimer):0}" : "GETTING UP";
        _ui.TextCentred(width * 0.5f, height * 0.36f + 60f, 2, Widgets.White, wait);
        if (DeathNote is { Length: > 0 } note)
            _ui.TextCentred(width * 0.5f, height * 0.36f + 88f, 2, QuestGold, note);
    }

    private void DrawFootage(int width, int height, Player player)
    {
        if (FootageVitals) DrawIntro(width, height, player);
        if (FootagePlain) return;
        _ui.TextCentred(width * 0.5f, 28f, 3, Widgets.White, FootageLabel);
        if (FootageCaption.Length > 0)
        {
            var (scale, caption) = Widgets.Fit(FootageCaption.ToUpperInvariant(), width - 40f, 2);
            _ui.TextCentred(width * 0.5f, height - 48f, scale, Widgets.Dim, caption);
        }
    }

    // ------------------------------------------------------------------ machines

    /// <summary>The flight panel at the top right while riding a machine.</summary>
    public static (float X, float Y, float W, float H) FlightPanelRect(int width, int height)
    {
        const float w = 290f, h = 92f;
        return (width - 16f - w, 44f, w, h);
    }

    private void DrawFlightPanel(int width, int height, Vehicle riding)
    {
        var (x, y, w, h) = FlightPanelRect(width, height);
        _ui.Rect(x, y, w, h, Widgets.Panel);
        _ui.RectOutline(x, y, w, h, 1f, Widgets.Border);
        var (scale, name) = Widgets.Fit(riding.Machine.Name.ToUpperInvariant(), w - 24f, 2);
        _ui.TextShadowed(x + 12f, y + 10f, scale, Widgets.White, name);
        float metres = riding.Airspeed;
        _ui.Text(x + 12f, y + 34f, 1, Widgets.Dim, $"SPEED {metres:0} M/S");
        _ui.Text(x + 12f, y + 50f, 1, Widgets.Dim, $"HEIGHT {riding.Position.Y * WorldScale.MetresPerVoxel:0} M");
        _ui.Text(x + 12f, y + 66f, 1, Widgets.Dim, "THROTTLE");
        var bar = (x + 72f, y + 65f, w - 84f, 9f);
        _ui.Rect(bar.Item1, bar.Item2, bar.Item3, bar.Item4, Widgets.Fade(Widgets.Shade, 0.9f));
        _ui.Rect(bar.Item1 + 1f, bar.Item2 + 1f, (bar.Item3 - 2f) * Math.Clamp(riding.Throttle, 0f, 1f), bar.Item4 - 2f, Widgets.Accent);
    }

    /// <summary>A machine's card: whose it is and what it is, over its top, fading with distance.</summary>
    public readonly record struct MachinePlate(int NetId, string Line, Vector3 Anchor, float Fade);

    /// <summary>How strongly a machine's card shows at a distance in voxels: whole near, gone far.</summary>
    public static float MachinePlateFade(float distance) =>
        Math.Clamp((MachinePlateGone - distance) / (MachinePlateGone - MachinePlateFull), 0f, 1f);

    /// <summary>Where a machine's card hangs: over the machine's own top.</summary>
    public static Vector3 MachinePlateAnchor(Vehicle machine)
    {
        float height = VehicleBodies.Span(machine.Machine).Item2 * 0.125f * 2f;
        return machine.Position + new Vector3(0f, height + WorldScale.ToVoxels(0.35f), 0f);
    }

    /// <summary>
    /// The cards of other players' machines the server told of: never one's own, one being ridden,
    /// scenery, a nameless one, or one too far to read.
    /// </summary>
    public static List<MachinePlate> MachinePlates(IEnumerable<Vehicle> machines, Vector3 eye)
    {
        var plates = new List<MachinePlate>();
        foreach (var machine in machines)
        {
            if (!machine.Remote || !machine.Locked || machine.Ridden || machine.Scenery || machine.OwnerName.Length == 0) continue;
            float fade = MachinePlateFade(Vector3.Distance(eye, machine.Position));
            if (fade <= 0f) continue;
            string line = machine.OwnerName.ToUpperInvariant() + "'S " + machine.Machine.Name.ToUpperInvariant();
            plates.Add(new MachinePlate(machine.NetId, line, MachinePlateAnchor(machine), fade));
        }
        return plates;
    }

    private void DrawMachinePlates(int width, int height, Camera camera, IReadOnlyList<Vehicle> machines)
    {
        foreach (var plate in MachinePlates(machines, camera.Position))
        {
            if (!Project(plate.Anchor, camera.ViewProjection, width, height, out var at, out _)) continue;
            _ui.TextCentred(at.X, at.Y - 18f, 2, Widgets.Fade(Widgets.White, plate.Fade), plate.Line);
        }
    }

    // ------------------------------------------------------------------ the world pass

    /// <summary>
    /// Everything that hangs in the world: creatures' bars, villagers' names and badges, other
    /// players' plates and their machines' cards, and the words floating up from it.
    /// </summary>
    public void DrawWorldOverlays(int width, int height, Camera camera, EntityManager entities,
        IReadOnlyList<Villager> villagers, IReadOnlyCollection<RemotePlayer>? others = null, IReadOnlyList<Vehicle>? machines = null)
    {
        var remotes = others;
        DrawCreaturePlates(width, height, camera, entities);
        DrawVillagerPlates(width, height, camera, villagers);
        if (remotes is not null) DrawRemotePlates(width, height, camera, entities, villagers, remotes);
        if (machines is not null) DrawMachinePlates(width, height, camera, machines);
        DrawFloatingTexts(width, height, camera, entities);
    }

    /// <summary>The words the world puts up (<see cref="EntityManager.AddText"/>) - a hit's number, a
    /// notice over the captain - where they float, fading over the last half second they show.</summary>
    private void DrawFloatingTexts(int width, int height, Camera camera, EntityManager entities)
    {
        foreach (var text in entities.Texts)
        {
            if (!Project(text.Position, camera.ViewProjection, width, height, out var at, out _)) continue;
            float alpha = Math.Clamp((text.Seconds - text.Age) * 2f, 0f, 1f) * text.Colour.W;
            _ui.TextCentred(at.X, at.Y, 2, Widgets.Fade(text.Colour, alpha), text.Text);
        }
    }

    private void DrawCreaturePlates(int width, int height, Camera camera, EntityManager entities)
    {
        foreach (var mob in entities.Mobs)
        {
            if (!mob.IsAlive || mob.Unseen) continue;
            var top = mob.Position + new Vector3(0f, mob.Height + WorldScale.ToVoxels(0.3f), 0f);
            float distance = Vector3.Distance(camera.Position, top);
            if (distance > CreatureBarRange) continue;
            if (!Project(top, camera.ViewProjection, width, height, out var at, out _)) continue;
            float alpha = Math.Clamp((CreatureBarRange - distance) / WorldScale.ToVoxels(4f), 0f, 1f);
            float share = Math.Clamp(mob.Health / MathF.Max(1f, mob.MaxHealth), 0f, 1f);
            Vector4 fill = mob.Ally ? new Vector4(0.45f, 0.72f, 0.98f, alpha)
                : mob.Settles ? new Vector4(0.35f, 0.8f, 0.4f, alpha)
                : new Vector4(0.85f, 0.24f, 0.2f, alpha);
            const float barW = 50f;
            _ui.Rect(at.X - barW * 0.5f, at.Y - 6f, barW, 5f, new Vector4(0.02f, 0.02f, 0.03f, 0.8f * alpha));
            _ui.Rect(at.X - barW * 0.5f + 1f, at.Y - 5f, (barW - 2f) * share, 3f, fill);
            if (distance > CreatureNameRange) continue;
            _ui.TextCentred(at.X, at.Y - 16f, 1, Widgets.Fade(Widgets.White, alpha), CreatureName(mob));
            string stars = StarRow(mob.Kind.Boosts);
            if (stars.Length > 0) _ui.TextCentred(at.X, at.Y - 26f, 1, Widgets.Fade(Widgets.WarnText, alpha), stars);
        }
    }

    /// <summary>One star for each boost a creature was dealt.</summary>
    public static string StarRow(MobBoost boosts) => new('\u0005', BitOperations.PopCount((uint)boosts));

    /// <summary>
    /// A creature's name as its plate writes it: upper-cased, with a skull for each tier past the
    /// first up to four, and past that its tier written out.
    /// </summary>
    public static string CreatureName(Mob mob)
    {
        string name = mob.Kind.Name.ToUpperInvariant();
        if (mob.Tier <= 1) return name;
        if (mob.Tier <= 5) return new string('\u0004', mob.Tier - 1) + " " + name;
        return name + " T" + mob.Tier.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The boss whose bar takes the top of the screen: the nearest boss hunting the target within
    /// <see cref="BossBarRange"/>, or none.
    /// </summary>
    public static Mob? BossOnShow(IEnumerable<Mob> mobs, ICombatTarget target)
    {
        Mob? best = null;
        float nearest = BossBarRange;
        foreach (var mob in mobs)
        {
            if (!mob.IsBoss || !mob.IsAlive || !Hunting(mob.State)) continue;
            if (mob.Hunting is { } quarry && !ReferenceEquals(quarry, target)) continue;
            float distance = Vector3.Distance(mob.Position, target.Position);
            if (distance > nearest) continue;
            nearest = distance;
            best = mob;
        }
        return best;
    }

    private static bool Hunting(MobState state) => state is not (MobState.Idle or MobState.Wander or MobState.Flee
        or MobState.Dead or MobState.Patrol or MobState.Retreating);

    /// <summary>The boss bar: big, centred and high on every screen width.</summary>
    public static (float X, float Y, float W, float H) BossBarRect(int width)
    {
        float w = MathF.Round(width * 0.4f);
        const float h = 18f;
        return (width * 0.5f - w * 0.5f, 48f, w, h);
    }

    /// <summary>Where the boss's boost stars run, under its bar.</summary>
    public static float BossStarsTop(int width)
    {
        var (_, y, _, h) = BossBarRect(width);
        return y + h + 6f;
    }

    private void DrawBossBar(int width, Mob boss)
    {
        var (x, y, w, h) = BossBarRect(width);
        float share = Math.Clamp(boss.Health / MathF.Max(1f, boss.MaxHealth), 0f, 1f);
        _ui.TextCentred(width * 0.5f, y - 22f, 2, Widgets.White, CreatureName(boss));
        _ui.Rect(x, y, w, h, Widgets.Fade(Widgets.Shade, 0.82f));
        _ui.RectOutline(x, y, w, h, 1f, Widgets.Border);
        _ui.Rect(x + 2f, y + 2f, (w - 4f) * share, h - 4f, BossPurple);
        _ui.TextCentred(width * 0.5f, y + (h - 7f) * 0.5f, 1, Widgets.White, $"{MathF.Ceiling(boss.Health):0} / {boss.MaxHealth:0}");
        string stars = StarRow(boss.Kind.Boosts);
        if (stars.Length > 0) _ui.TextCentred(width * 0.5f, BossStarsTop(width), 2, Widgets.WarnText, stars);
    }

    /// <summary>A villager's plate: the name, upper-cased, and the trade he is known by.</summary>
    public static (string Name, string Title) VillagerPlate(Villager villager)
    {
        string title = villager.Type is { } type
            ? (type.Display is { Length: > 0 } display ? display : type.Name ?? "")
            : "";
        return (villager.Name.ToUpperInvariant(), title.ToUpperInvariant());
    }

    private void DrawVillagerPlates(int width, int height, Camera camera, IReadOnlyList<Villager> villagers)
    {
        foreach (var villager in villagers)
        {
            var top = villager.Feet + new Vector3(0f, Villager.Height + WorldScale.ToVoxels(0.3f), 0f);
            float distance = Vector3.Distance(camera.Position, top);
            if (distance > VillagerPlateRange) continue;
            if (!Project(top, camera.ViewProjection, width, height, out var at, out _)) continue;
            float near = 1f - distance / VillagerPlateRange;
            float alpha = Math.Clamp(near * 4f, 0f, 1f);
            var (name, title) = VillagerPlate(villager);
            _ui.TextCentred(at.X, at.Y - 30f, 2, Widgets.Fade(Widgets.White, alpha), name);
            if (title.Length > 0) _ui.TextCentred(at.X, at.Y - 12f, 1, Widgets.Fade(Widgets.Dim, alpha), title);
            if (NpcBadges.For(villager.Type, villager.TypeId, LandOpen) is { } badge)
                DrawBadge(_ui, at.X, at.Y - 36f, badge, near, alpha, Now);
        }
    }

    /// <summary>Where another player's plate hangs: just over the head.</summary>
    public static Vector3 RemotePlateAnchor(Vector3 feet) => feet + new Vector3(0f, Player.Height + WorldScale.ToVoxels(0.25f), 0f);

    private void DrawRemotePlates(int width, int height, Camera camera, EntityManager entities,
        IReadOnlyList<Villager> villagers, IReadOnlyCollection<RemotePlayer> remotes)
    {
        foreach (var remote in remotes)
        {
            if (!remote.Visible) continue;
            var anchor = RemotePlateAnchor(remote.Feet);
            float distance = Vector3.Distance(camera.Position, anchor);
            if (distance > RemotePlateRange) continue;
            if (OccludedFromEye(camera.Position, anchor, remote, entities, villagers, remotes)) continue;
            if (!Project(anchor, camera.ViewProjection, width, height, out var at, out _)) continue;
            float alpha = Math.Clamp((RemotePlateRange - distance) / WorldScale.ToVoxels(8f), 0f, 1f);
            _ui.TextCentred(at.X, at.Y - 20f, 2, Widgets.Fade(Widgets.Dim, alpha), "LVL " + remote.Level.ToString(CultureInfo.InvariantCulture));
            _ui.TextCentred(at.X, at.Y - 20f - 4f - 21f, 3, Widgets.Fade(Widgets.White, alpha), remote.Name.ToUpperInvariant());
        }
    }

    /// <summary>
    /// Whether another body - a player, a villager or a creature - stands between the eye and a
    /// player's plate, nearer the eye than the plate.
    /// </summary>
    public static bool OccludedFromEye(Vector3 eye, Vector3 anchor, RemotePlayer remote, EntityManager entities,
        IEnumerable<Villager> villagers, IEnumerable<RemotePlayer> remotes)
    {
        foreach (var other in remotes)
            if (!ReferenceEquals(other, remote) && other.Visible && Blocks(eye, anchor, other.Feet, Player.Width, Player.Height)) return true;
        foreach (var villager in villagers)
            if (Blocks(eye, anchor, villager.Feet, Villager.Width, Villager.Height)) return true;
        foreach (var mob in entities.Mobs)
            if (mob.IsAlive && !mob.Unseen && Blocks(eye, anchor, mob.Position, mob.Kind.Width, mob.Height)) return true;
        return false;
    }

    // A standing body blocks the sight line where the line passes through its column, short of the end.
    private static bool Blocks(Vector3 eye, Vector3 end, Vector3 feet, float width, float height)
    {
        var across = new Vector2(end.X - eye.X, end.Z - eye.Z);
        float length = across.LengthSquared();
        if (length < 1e-6f) return false;
        float t = Vector2.Dot(new Vector2(feet.X - eye.X, feet.Z - eye.Z), across) / length;
        // A body at the plate's own place is the plate's, not in front of it.
        if (t <= 0f || t >= 0.9f) return false;
        var point = eye + (end - eye) * t;
        float off = Vector2.Distance(new Vector2(point.X, point.Z), new Vector2(feet.X, feet.Z));
        return off <= width * 0.5f && point.Y >= feet.Y && point.Y <= feet.Y + height;
    }

    // ------------------------------------------------------------------ marks

    private void DrawMarks(int width, int height, Camera camera, IReadOnlyList<Villager> villagers)
    {
        float now = Now;
        var eye = camera.Position;
        foreach (var at in BlueprintMarks)
            if (Mark(width, height, camera, at, out var p, out float near)) DrawBlueprintMark(_ui, p.X, p.Y, Math.Clamp(near * 3f, 0f, 1f));
        foreach (var at in BoardMarks)
            if (Mark(width, height, camera, at, out var p, out float near)) DrawBoardMark(_ui, p.X, p.Y, near, Math.Clamp(near * 3f, 0f, 1f), now);
        foreach (var (at, icon) in ChestMarks)
        {
            if (!Mark(width, height, camera, at, out var p, out float near)) continue;
            var glyph = Enum.TryParse<Icon>(icon, ignoreCase: true, out var named) ? named : Icon.Bag;
            float size = GlyphMarkSize(near);
            Icons.Draw(_ui, glyph, p.X - size * 0.5f, p.Y - size, size, Widgets.Fade(Widgets.White, Math.Clamp(near * 3f, 0f, 1f)));
        }
        if (QuestGiver is { } giver)
        {
            var head = giver.Feet + new Vector3(0f, Villager.Height + WorldScale.ToVoxels(0.9f), 0f);
            if (Project(head, camera.ViewProjection, width, height, out var p, out _))
                DrawQuestMark(p.X, p.Y, "?", Vector3.Distance(eye, head));
        }
        else if (QuestMarkAt is { } goal && Project(goal, camera.ViewProjection, width, height, out var g, out _))
        {
            DrawQuestMark(g.X, g.Y, "!", Vector3.Distance(eye, goal));
        }
    }

    // Whether a mark is near enough and in front, where it lands, and how near it is (1 at the eye).
    private static bool Mark(int width, int height, Camera camera, Vector3 at, out Vector2 screen, out float near)
    {
        near = 1f - Vector3.Distance(camera.Position, at) / MarkRange;
        screen = default;
        return near > 0f && Project(at, camera.ViewProjection, width, height, out screen, out _);
    }

    private void DrawQuestMark(float x, float y, string mark, float distance)
    {
        float bob = MathF.Sin(Now * 3f) * 3f;
        _ui.TextCentred(x, y - 28f + bob, 4, QuestGold, mark);
        string metres = $"{distance * WorldScale.MetresPerVoxel:0} M";
        _ui.TextCentred(x, y + 4f + bob, 1, Widgets.Fade(QuestGold, 0.8f), metres);
    }

    private void DrawSigns(int width, int height, Camera camera, IEnumerable<(Vector3 At, string Name)> signs)
    {
        foreach (var (at, name) in signs)
        {
            if (!Mark(width, height, camera, at, out var p, out float near)) continue;
            _ui.TextCentred(p.X, p.Y - 10f, 2, Widgets.Fade(MapScreen.LandTeal, Math.Clamp(near * 3f, 0f, 1f)), name.ToUpperInvariant());
        }
    }

    private void DrawOven(int width, int height, Camera camera)
    {
        if (Oven is not var (at, progress, stage)) return;
        var top = at + new Vector3(0f, WorldScale.ToVoxels(1.4f), 0f);
        if (!Mark(width, height, camera, top, out var p, out _)) return;
        const float w = 80f;
        _ui.TextCentred(p.X, p.Y - 24f, 1, Widgets.White, stage);
        _ui.Rect(p.X - w * 0.5f, p.Y - 12f, w, 7f, Widgets.Fade(Widgets.Shade, 0.9f));
        _ui.Rect(p.X - w * 0.5f + 1f, p.Y - 11f, (w - 2f) * Math.Clamp(progress, 0f, 1f), 5f, Widgets.WarnText);
    }

    /// <summary>How large a glyph mark is drawn, from 0 (far) to 1 (at the eye).</summary>
    public static float GlyphMarkSize(float near) => 20f + 12f * Math.Clamp(near, 0f, 1f);

    /// <summary>The blueprint's seal over a book post: a rolled plan with a blue band.</summary>
    public static void DrawBlueprintMark(UiRenderer ui, float x, float y, float alpha)
    {
        if (alpha <= 0f) return;
        const float w = 22f, h = 16f;
        float left = x - w * 0.5f, top = y - h - 4f;
        ui.Rect(left - 1f, top - 1f, w + 2f, h + 2f, new Vector4(0.05f, 0.06f, 0.1f, 0.8f * alpha));
        ui.Rect(left, top, w, h, new Vector4(0.28f, 0.5f, 0.86f, alpha));
        // The plan's grid, and the roll at its left.
        for (int i = 1; i < 4; i++)
            ui.Rect(left + i * w / 4f, top + 2f, 1f, h - 4f, new Vector4(0.78f, 0.88f, 1f, 0.7f * alpha));
        ui.Rect(left + 2f, top + h * 0.5f, w - 4f, 1f, new Vector4(0.78f, 0.88f, 1f, 0.7f * alpha));
        ui.Rect(left - 3f, top - 2f, 4f, h + 4f, new Vector4(0.9f, 0.94f, 1f, alpha));
    }

    /// <summary>A board's notice, at full strength.</summary>
    public static void DrawBoardMark(UiRenderer ui, float x, float y, float alpha) => DrawBoardMark(ui, x, y, 1f, alpha, 0f);

    /// <summary>
    /// A board's notice: a pinned sheet of paper, its foot at (<paramref name="x"/>, <paramref name="y"/>),
    /// larger the nearer it is and bobbing on <paramref name="clock"/>.
    /// </summary>
    public static void DrawBoardMark(UiRenderer ui, float x, float y, float near, float alpha, float clock)
    {
        if (alpha <= 0f) return;
        float size = GlyphMarkSize(near);
        float w = size * 0.8f, h = size;
        float bob = MathF.Sin(clock * 2.5f) * 2f;
        float left = x - w * 0.5f, top = y - h - 2f + bob;
        ui.Rect(left - 1f, top - 1f, w + 2f, h + 2f, new Vector4(0.08f, 0.06f, 0.04f, 0.85f * alpha));
        ui.Rect(left, top, w, h, new Vector4(0.95f, 0.91f, 0.8f, alpha));
        // Written lines, and the pin at the top.
        for (int i = 0; i < 3; i++)
            ui.Rect(left + w * 0.18f, top + h * (0.28f + i * 0.2f), w * 0.64f, 1f, new Vector4(0.45f, 0.4f, 0.33f, alpha));
        ui.Rect(x - 2f, top - 2f, 4f, 4f, new Vector4(0.8f, 0.2f, 0.16f, alpha));
    }

    /// <summary>A villager's badge, at full strength.</summary>
    public static void DrawBadge(UiRenderer ui, float x, float y, Badge badge, float alpha) => DrawBadge(ui, x, y, badge, 1f, alpha, 0f);

    /// <summary>
    /// A villager's badge over his name: the mark in the badge's colour over its shaded side and a
    /// thin dark outline, its foot at (<paramref name="x"/>, <paramref name="y"/>). A work badge is
    /// the board's notice itself.
    /// </summary>
    public static void DrawBadge(UiRenderer ui, float x, float y, Badge badge, float near, float alpha, float clock)
    {
        if (badge.Kind == BadgeKind.Work)
        {
            DrawBoardMark(ui, x, y, near, alpha, clock);
            return;
        }
        if (alpha <= 0f) return;
        float size = GlyphMarkSize(near);
        float bob = MathF.Sin(clock * 2.5f) * 2f;
        float left = x - size * 0.5f, top = y - size - 3f + bob;
        var colour = NpcBadges.Colour(badge.Kind);
        var outline = new Vector4(0.04f, 0.03f, 0.03f, alpha);
        float step = MathF.Max(1f, MathF.Round(size / 12f));
        var shade = new Vector4(colour.X * 0.65f, colour.Y * 0.65f, colour.Z * 0.65f, alpha);
        foreach (var (dx, dy) in new[] { (-step, 0f), (step, 0f), (0f, -step), (0f, step) })
            Icons.Draw(ui, badge.Mark, left + dx, top + dy, size, outline, outline);
        Icons.Draw(ui, badge.Mark, left + step * 0.5f, top + step * 0.5f, size, shade, shade);
        Icons.Draw(ui, badge.Mark, left, top, size, Widgets.Fade(colour, alpha), shade);
    }

    /// <summary>Stars circling over a stunned or dazed player's head.</summary>
    public void DrawDizzyStars(int width, int height, Camera camera, Player player)
    {
        if (!player.IsAlive || (player.StunnedFor <= 0f && !player.IsDazed)) return;
        var crown = player.VisualFeet + new Vector3(0f, Player.Height + WorldScale.ToVoxels(0.2f), 0f);
        if (!Project(crown, camera.ViewProjection, width, height, out var at, out float depth)) return;
        float ring = Math.Clamp(WorldScale.ToVoxels(0.5f) / MathF.Max(0.1f, depth) * height, 8f, 40f);
        float spin = Now * 3f;
        for (int i = 0; i < 4; i++)
        {
            float angle = spin + i * MathF.Tau / 4f;
            float x = at.X + MathF.Cos(angle) * ring;
            float y = at.Y - 16f + MathF.Sin(angle) * ring * 0.3f;
            _ui.TextCentred(x, y, 2, new Vector4(1f, 0.9f, 0.35f, 1f), "\u0005");
        }
    }

    // ------------------------------------------------------------------ projection

    /// <summary>
    /// A world point to screen pixels, top-left origin, with its depth in voxels. False for a point
    /// behind the eye, or one that is not a finite point at all.
    /// </summary>
    public static bool Project(Vector3 world, Matrix4x4 viewProjection, float width, float height, out Vector2 screen, out float depth)
    {
        screen = default;
        depth = 0f;
        if (!float.IsFinite(world.X) || !float.IsFinite(world.Y) || !float.IsFinite(world.Z)) return false;
        var clip = Vector4.Transform(new Vector4(world, 1f), viewProjection);
        if (!(clip.W > 1e-4f)) return false;
        float x = (clip.X / clip.W * 0.5f + 0.5f) * width;
        float y = (0.5f - clip.Y / clip.W * 0.5f) * height;
        if (!float.IsFinite(x) || !float.IsFinite(y)) return false;
        screen = new Vector2(x, y);
        depth = clip.W;
        return true;
    }
}
