using System.Collections.Generic;
using System.Linq;
using Belnozo.Items;

namespace Belnozo.Online;

// <summary>
// The client's copy of the server's storage. It is kept current by the three messages the server sends: the Vault's
// grids, each chest's grid, and the roster of chests. Nothing here is simulated locally; every change arrives as a
// message.
// </summary>
public sealed class ToldStorage
{
    /// <summary>Everything this player has filed away, in one place.</summary>
    public Vault Vault { get; } = new();

    /// <summary>Every chest the player has placed, by its server id.</summary>
    public ChestStore Chests { get; } = new();

    /// <summary>Each chest's roster entry, by its server id.</summary>
    public Dictionary<string, StChestInfo> Roster { get; } = new(StringComparer.Ordinal);

    /// <summary>The capacity dials the server last told this player.</summary>
    public StorageDials Dials { get; private set; }

    /// <summary>
    /// Ticks on every change the server tells of, snapshots included. It serves as a repaint check that needs no knowledge of
    /// which message said what.
    /// </summary>
    public long Version { get; private set; }

    /// <summary>The first roster has been heard. Until then an empty Roster means "not yet told", not "no chests".</summary>
    public bool RosterHeard { get; private set; }

    /// <summary>Telemetry: grids heard.</summary>
    public int GridsHeard { get; private set; }
    /// <summary>Telemetry: rosters heard.</summary>
    public int RostersHeard { get; private set; }
    /// <summary>Telemetry: how many dial snapshots arrived.</summary>
    public int DialsHeard { get; private set; }
    /// <summary>Telemetry: the most entries any one grid carried.</summary>
    public int MostInAGrid { get; private set; }

    /// <summary>Takes one grid the server sent and files it where it says: the Vault, a named chest's grid, or "waiting".</summary>
    public void Take(StGrid grid)
    {
        // Counted before the target is checked, so a chest grid with an empty id still counts as
        // heard.
        GridsHeard += 1;
        MostInAGrid = Math.Max(MostInAGrid, grid.Entries.Count);
        // A target value outside these three cases files nothing, but Version still ticks below.
        switch (grid.Target)
        {
            case StTarget.Vault:
                // Reset clears before the rows and entries land, so a reset grid replaces the
                // Vault's contents instead of merging into them.
                if (grid.Reset) Vault.Grid.Clear();
                Vault.MirrorRows(grid.Rows);
                foreach (var (slot, def) in grid.Entries) Vault.Grid.Set(slot, def);
                break;
            case StTarget.Chest:
                // A chest grid with no id is dropped, so no chest is ever created under the empty
                // key.
                if (grid.Chest.Length == 0) break;
                Chest chest = Chests.GetOrCreate(grid.Chest);
                // The grid grows before any clear or write, so an entry in a slot past the old
                // size has room to land.
                chest.Grid.GrowTo(grid.Capacity);
                if (grid.Reset) chest.Grid.Clear();
                foreach (var (slot, def) in grid.Entries) chest.Grid.Set(slot, def);
                break;
            // Waiting items carry no slot; their slots are ignored and null definitions are
            // skipped, so only real items are mirrored.
            case StTarget.Waiting:
                // Without a reset, each message appends, so the same item sent twice shows twice.
                if (grid.Reset) _waiting.Clear();
                foreach (var (_, def) in grid.Entries)
                    if (def is not null) _waiting.Add(def);
                Vault.MirrorWaiting(_waiting);
                break;
        }
        Version += 1;
    }

    /// <summary>Takes the server's roster, which records every chest by id along with its label and icon.</summary>
    public void Take(StChests roster)
    {
        RostersHeard += 1;
        // A reset wipes the local chests as well as the roster, so a chest the new roster leaves
        // out disappears along with its grid.
        if (roster.Reset) { Roster.Clear(); Chests.ForgetAll(); }
        foreach (StChestInfo chest in roster.Upserts)
        {
            // A roster entry with no id is skipped, matching the grid handler's rule.
            if (chest.Id.Length == 0) continue;
            Roster[chest.Id] = chest;
            // A roster entry makes the chest even before its grid arrives, so its label and icon
            // can show on an empty grid.
            Chest local = Chests.GetOrCreate(chest.Id);
            local.SetLabel(chest.Label);
            local.SetIcon(chest.Icon);
        }
        // Removals run after upserts, so an id sent in both lists ends up gone.
        foreach (string id in roster.Removed)
        {
            Roster.Remove(id);
            Chests.Forget(id);
        }
        // Set even when the roster is empty, so from here an empty Roster truly means no chests.
        RosterHeard = true;
        Version += 1;
    }

    /// <summary>Takes the capacity dials the server tells this player, adopts them, and re-mirrors the Vault's rows.</summary>
    public void Take(StDialsTold told)
    {
        DialsHeard += 1;
        Dials = told.Dials;
        // Adopted before the Vault re-mirrors, so the rows are laid out with the new capacities.
        StorageDials.Adopt(told.Dials);
        // The Vault's own rows are fed back in so they are re-shaped under the new dials without
        // any new row data.
        Vault.MirrorRows(Vault.Rows);
        Version += 1;
    }

    // Items the server says are waiting in no grid yet, mirrored into the Vault so the client shows the same limbo.
    private readonly List<ItemDefinition> _waiting = [];
}
