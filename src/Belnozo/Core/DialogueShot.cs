/*
 * Builds the game's dialogue panel for one NPC type and writes it to a 1920x1080 picture file. The
 * type is looked up among the JSON types on disk, then among the shipped ones, case-insensitively.
 * The player's coins and known items are set first, and every person answers with the given ring.
 * After a first draw, one named choice may be clicked where it was drawn. All text is then
 * revealed, the panel is redrawn and the picture is saved. Returns 1 if the type or the asked-for
 * choice is missing, otherwise 0.
 */
using System.Numerics;

using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Run the game's own dialogue surface at 1920x1080 and write it to a picture
/// to LOOK at - the way to settle whether a long exchange fits on the panel.
/// </summary>
internal static class DialogueShot
{
    public static int Run(string typeId, string page, int ring, int coins, string known, string path)
    {
        WorldRings.Reset();

        NpcTypeDatabase db = new(Paths.NpcTypes);
        // Load runs only when at least one JSON file exists.
        if (Directory.EnumerateFiles(Paths.NpcTypes, "*.json").Any()) db.Load();

        NpcTypeBlueprint? type = db.Find(typeId) ?? NpcTypeDatabase.Shipped().FirstOrDefault(t =>
            string.Equals(t.Id, typeId, StringComparison.OrdinalIgnoreCase));
        if (type is null)
        {
            Console.WriteLine($"No NPC type '{typeId}'.");
            return 1;
        }

        UiRenderer ui = new();
        Widgets widgets = new(ui);
        Player player = new();
        // Spending the whole starting purse first leaves the balance at exactly coins.
        player.TrySpend(player.Coins);
        player.GiveCoins(coins);
        // known is comma-separated, so " iron, ,gear" teaches "iron" and "gear".
        foreach (string item in known.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            player.Learn(item);

        DialogueScreen box = new(widgets)
        {
            RingOf = _ => ring,
            OffersEmployment = person => TradeJobs.Hires(person.TypeId),
            EmploymentOffer = person => TradeJobs.TradeOf(person.TypeId) is JobTrade trade ? TradeJobs.Offer(trade) : "",
            BankOf = _ => new DialogueScreen.BankCounter(new Vault().NextRowPrice, false),
        };
        Villager person = new(type, type.Id, "Wren Ashdown", "Testholm", (0, 0), Vector3.Zero, 0f, "", Gender.Male);
        box.Open(person, player);

        void Frame() { ui.Begin(1920, 1080); widgets.BeginFrame(new Vector2(-1, -1)); box.Draw(1920, 1080); }
        // This first draw fills DrawnForChecks, which the click below reads for each row's
        // position.
        Frame();

        string? ask = page.ToLowerInvariant() switch
        {
            "forge" => "INQUIRE ABOUT FORGE TRAINING",
            "gear" => "INQUIRE ABOUT GEAR TRAINING",
            "work" => "ASK ABOUT EMPLOYMENT",
            _ => null,
        };
        if (ask is not null)
        {
            // Press the one choice asked for, where it ACTUALLY is - on this
            // person, at this slot, as it is drawn now.
            (DialogueScreen.Choice Option, float Y) shown = box.DrawnForChecks
                .FirstOrDefault(r => r.Choice.Label == ask);
            // When no row has the label, the default tuple leaves Option null. Otherwise the click
            // lands at x 145, one pixel below the row's Y.
            if (shown.Option is null || !widgets.Click(new Vector2(145f, shown.Y + 1), false))
            {
                Console.WriteLine($"A {type.Id} offers no '{ask}' here.");
                return 1;
            }
        }
        // Without this redraw the picture would show the text only partly revealed.
        box.SayItAll();
        Frame();

        UiShot.Write(ui, 1920, 1080, path);
        Console.WriteLine($"Wrote {path}: {box.DrawnForChecks.Count} lines, panel from {box.LaidOutForChecks.Top}.");
        return 0;
    }
}
