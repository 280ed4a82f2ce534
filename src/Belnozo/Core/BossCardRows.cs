/*
 * Builds the boss card's ability rows as a list of draw callbacks: each takes the row's top y,
 * draws the row and returns the next row's y, 28 units lower. Every special attack gets an ON/OFF
 * toggle, and an ON one adds rows of steppers for the dials its attack declares. The steppers read
 * the boss's stored tuning on each draw and fall back to the shared default. They write through
 * TuningFor, so a tuning entry exists only after some value has been changed. `edit` runs before
 * every change, whether a toggle or a stepper.
 */
using System;
using System.Linq;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// The selected boss's ability toggles, and the dial steppers each ON ability shows.
internal static class BossCardRows
{
    /// Value columns per dial row, each column 100 units right of the one before.
    private const int DialsPerRow = 2;

    /// The ability's own tuning, created on first use, after `edit` has run.
    internal static AbilityTuning TuningFor(DungeonBoss boss, string ability, Action? edit)
    {
        // Runs before the lookup, so `edit` sees the boss as it was before the tuning entry is
        // added or changed.
        edit?.Invoke();
        if (!boss.AbilityTuning.TryGetValue(ability, out var tuned))
            boss.AbilityTuning[ability] = tuned = new AbilityTuning();
        return tuned;
    }

    /// `DefaultTuning` is the row a not-yet-tuned boss shows. It is never added to
    /// `AbilityTuning`; a stepper adds the ability's own tuning only when a value is changed.
    internal static readonly AbilityTuning DefaultTuning = new();

    /// One row per ability (toggle, plus its dials when on).
    internal static System.Collections.Generic.List<Func<float, float>> Abilities(Widgets w, float x, float rowW, DungeonBoss boss, Action? edit = null)
    {
        var rows = new System.Collections.Generic.List<Func<float, float>>();
        foreach (var attack in MobSpecialAttacks.All)
        {
            var ability = attack.ToString();
            // Read once, when the rows are built, so a toggle shows its new state, and gains or
            // loses its dial rows, only after the list is built again.
            var on = Enumerable.Contains(boss.Abilities, ability, StringComparer.OrdinalIgnoreCase);
            rows.Add(at => GmTools.Toggle(w, x, at, rowW, MobSpecialAttacks.Label(attack), on,
                () =>
                {
                    edit?.Invoke();
                    // Flipping removes every case-insensitive match, so duplicate spellings go
                    // together; the ability is added only when nothing was removed.
                    if (boss.Abilities.RemoveAll(s => string.Equals(s, ability, StringComparison.OrdinalIgnoreCase)) == 0)
                        boss.Abilities.Add(ability);
                },
                "ON", "OFF", "", enabled: true));

            if (!on) continue;

            // The ability's own dials: how hard it hits and how often it fires share a row,
            // then duration, speed and radius when it has them, two to a row.
            var dials = MobSpecialAttacks.DialsOf(attack);

            if ((dials & (AbilityDial.Damage | AbilityDial.Cooldown)) != 0)
                rows.Add(at =>
                {
                    // Read on each draw. An untuned ability shows DefaultTuning, and its first
                    // step creates the entry through TuningFor, starting from the default's value.
                    var shown = boss.AbilityTuning.TryGetValue(ability, out var t) ? t : DefaultTuning;
                    bool damage = (dials & AbilityDial.Damage) != 0;
                    var (rowIn, end) = GmTools.RowStart(w, x, at, rowW, damage ? "  DAMAGE / EVERY" : "  EVERY",
                        false, false, true);
                    var box = GmTools.BoxEdge(rowIn, false, true);
                    // Cooldown takes the first column when there is no damage dial; otherwise it
                    // takes the second column, 100 units to the right.
                    float slot = end;
                    if (damage)
                    {
                        // Damage steps by 0.1 within 0 to 10 and is dimmed at 1 (within 0.001);
                        // 1.25 shows as X1.25, and 1 as X1.0.
                        GmTools.MiniStepper(w, slot, at + 4f, 44f,
                            $"X{shown.Damage:0.0#}",
                            () => TuningFor(boss, ability, edit).Damage = MathF.Max(0f, shown.Damage - .1f),
                            () => TuningFor(boss, ability, edit).Damage = MathF.Min(10f, shown.Damage + .1f),
                            box, MathF.Abs(shown.Damage - 1f) < 0.001f ? Widgets.Dim : Widgets.White);
                        slot += 100f;
                    }
                    // Cooldown steps by 1 within 0 to 120; zero or less shows a dimmed dash.
                    GmTools.MiniStepper(w, slot, at + 4f, 44f,
                        shown.Cooldown <= 0 ? "-" : shown.Cooldown.ToString("0.#"),
                        () => TuningFor(boss, ability, edit).Cooldown = MathF.Max(0f, shown.Cooldown - 1f),
                        () => TuningFor(boss, ability, edit).Cooldown = MathF.Min(120f, shown.Cooldown + 1f),
                        box, shown.Cooldown <= 0 ? Widgets.Dim : Widgets.White);
                    return at + 28f;
                });

            // The further dials, two to a row.
            AbilityTuning Shown() => boss.AbilityTuning.TryGetValue(ability, out var tuned) ? tuned : DefaultTuning;
            var extra = new System.Collections.Generic.List<(string Label, Action<float, float, System.Numerics.Vector4> Step)>();
            int most = MobSpecialAttacks.MaxLevel(attack);
            // An attack whose top level is 1 gets no LEVEL dial; otherwise the level steps within
            // 1 and that top level, dimmed at 1.
            if (most > 1)
                extra.Add(("LEVEL", (slot, at, box) =>
                {
                    int level = MobSpecialAttacks.LevelOf(attack, Shown());
                    GmTools.MiniStepper(w, slot, at + 4f, 44f, level.ToString(),
                        () => TuningFor(boss, ability, edit).Level = Math.Max(1, level - 1),
                        () => TuningFor(boss, ability, edit).Level = Math.Min(most, level + 1),
                        box, level > 1 ? Widgets.White : Widgets.Dim);
                }));
            if ((dials & AbilityDial.Duration) != 0)
                extra.Add(("LASTS", (slot, at, box) =>
                {
                    var shown = Shown();
                    GmTools.MiniStepper(w, slot, at + 4f, 44f, shown.Duration <= 0 ? "-" : shown.Duration.ToString("0.#"),
                        () => TuningFor(boss, ability, edit).Duration = MathF.Max(0f, shown.Duration - 1f),
                        () => TuningFor(boss, ability, edit).Duration = MathF.Min(120f, shown.Duration + 1f),
                        box, shown.Duration <= 0 ? Widgets.Dim : Widgets.White);
                }));
            if ((dials & AbilityDial.Speed) != 0)
                extra.Add(("SLOWS", (slot, at, box) =>
                {
                    var shown = Shown();
                    // Speed steps by 0.05 within 0 and 0.95 and shows as a percent: 0.25 reads
                    // 25%.
                    GmTools.MiniStepper(w, slot, at + 4f, 44f, shown.Speed <= 0 ? "-" : $"{shown.Speed * 100:0}%",
                        () => TuningFor(boss, ability, edit).Speed = MathF.Max(0f, shown.Speed - .05f),
                        () => TuningFor(boss, ability, edit).Speed = MathF.Min(.95f, shown.Speed + .05f),
                        box, shown.Speed <= 0 ? Widgets.Dim : Widgets.White);
                }));
            if ((dials & AbilityDial.Radius) != 0)
                extra.Add(("REACHES", (slot, at, box) =>
                {
                    var shown = Shown();
                    // Radius steps by 1 within 0 to 60; zero or less shows a dimmed dash.
                    GmTools.MiniStepper(w, slot, at + 4f, 44f, shown.Radius <= 0 ? "-" : shown.Radius.ToString("0.#"),
                        () => TuningFor(boss, ability, edit).Radius = MathF.Max(0f, shown.Radius - 1f),
                        () => TuningFor(boss, ability, edit).Radius = MathF.Min(60f, shown.Radius + 1f),
                        box, shown.Radius <= 0 ? Widgets.Dim : Widgets.White);
                }));
            // Chunks the dials in order: LEVEL, LASTS and SLOWS make one LEVEL / LASTS row and one
            // SLOWS row.
            for (int i = 0; i < extra.Count; i += DialsPerRow)
            {
                // Copied for each row, so each row callback keeps its own one or two dials.
                var pair = extra.Skip(i).Take(DialsPerRow).ToList();
                rows.Add(at =>
                {
                    var (rowIn, end) = GmTools.RowStart(w, x, at, rowW, "  " + string.Join(" / ", pair.Select(dial => dial.Label)),
                        false, false, true);
                    var box = GmTools.BoxEdge(rowIn, false, true);
                    for (int d = 0; d < pair.Count; d++)
                        pair[d].Step(end + d * 100f, at, box);
                    return at + 28f;
                });
            }
        }
        return rows;
    }
}
