using System.Collections.Generic;
using System.Linq;
using Belnozo.Entities;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Adopts what the book has heard into the keeper, one town at a time in
/// site order. A tier change or a bare revision is stored right away; a town
/// whose edit differs at the same tier waits until its swap has been built.
/// </summary>
public sealed class OnlineMayorAdopter
{
    private readonly OnlineMayorBook _book;
    private readonly MayorKeeper _keeper;
    private readonly OnlineVillageSwaps _swaps;
    private readonly TerrainGenerator _generator;
    private readonly HashSet<(int x, int z)> _waiting = new();

    public OnlineMayorAdopter(
        OnlineMayorBook told,
        MayorKeeper keeper,
        OnlineVillageSwaps swaps,
        TerrainGenerator generator)
    {
        _book = told;
        _keeper = keeper;
        _swaps = swaps;
        _generator = generator;
    }

    public int Waiting => _waiting.Count;
    public int Towns { get; private set; }
    public int Revisions { get; private set; }

    /// <summary>Fold the book's changed towns into the waiting set.</summary>
    public void Collect()
    {
        foreach (var site in _book.TakeChanged())
            _waiting.Add(site);
    }

    /// <summary>Once per frame: store the towns that are ready, and start or
    /// keep building the swaps of those that are not.</summary>
    public void Step()
    {
        if (_waiting.Count == 0) return;
        // Iterates a sorted copy, since sites are removed from the waiting set inside the loop.
        foreach (var site in _waiting.OrderBy(s => s.x).ThenBy(s => s.z).ToList())
        {
            // A site whose swap is busy waits for it to finish.
            if (_swaps.Busy(site.x, site.z)) continue;
            var step = OnlineMayorMirror.StepFor(_book, _keeper, site.x, site.z);
            var entry = _book.RecordOf(site.x, site.z);
            var tierChanged = entry.Tier != _keeper.StoredTier(site.x, site.z);
            // A held swap is let go unless it is the finished build for this same-tier edit; it is
            // rebuilt from the keeper's current edit.
            if (_swaps.Holds(site.x, site.z)
                && (step != OnlineMayorMirror.Step.Town || tierChanged
                    || !_swaps.IsDone(site.x, site.z, entry.Edit)))
                _swaps.LetGo(_generator, site.x, site.z, _keeper.Town(site.x, site.z)?.Edit);
            if (step == OnlineMayorMirror.Step.Nothing)
            {
                _waiting.Remove(site);
            }
            else if (step == OnlineMayorMirror.Step.Revision || tierChanged)
            {
                // Adopt works the step out again; it can still be Town when the tier changed, so
                // the count follows its answer.
                if (OnlineMayorMirror.Adopt(_book, _keeper, site.x, site.z) == OnlineMayorMirror.Step.Town)
                    Towns++;
                else
                    Revisions++;
                _waiting.Remove(site);
            }
            else if (_swaps.IsDone(site.x, site.z, entry.Edit))
            {
                // the swap for this edit is built: store the town.
                OnlineMayorMirror.Adopt(_book, _keeper, site.x, site.z);
                Towns++;
                _waiting.Remove(site);
            }
            else
            {
                // build the swap for this edit and wait for it.
                _swaps.Begin(_generator, site.x, site.z, entry.Edit);
            }
        }
    }

    public void Clear() => _waiting.Clear();
}
