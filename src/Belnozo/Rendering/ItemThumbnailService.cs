using System.Diagnostics;
using Belnozo.Items;

namespace Belnozo.Rendering;

/// <summary>
/// Makes and keeps the item icons' pictures. An item asked for is queued by what it looks like
/// (<see cref="ItemThumbnails.SignatureOf"/>), so copies and clones share one picture; each
/// frame's pump draws at most one on the GPU thread, and a worker finishes it into every size at
/// once. An item whose drawing or finish fails is given up on, and its icon falls back to the
/// 2D art.
/// </summary>
public sealed class ItemThumbnailService
{
    /// <summary>The picture sizes made for every item, in pixels, smallest first.</summary>
    public static readonly int[] Sizes = [32, 64, 96, 128, 192];

    /// <summary>How many of the service's pictures are waiting to be drawn, being finished, ready, or given up on.</summary>
    public readonly record struct Tally(int Queued, int InFlight, int Ready, int Failed);

    enum Stage { Queued, Finishing, Ready, Failed }

    sealed class Entry
    {
        public required ItemDefinition Item;
        public Stage Stage;
        public UiPicture[]? Pictures;
    }

    readonly IThumbnailPainter _painter;
    readonly Dictionary<long, Entry> _entries = new();
    readonly Queue<long> _queue = new();
    readonly List<(long Signature, int Generation, Task<byte[][]> Finish)> _finishing = new();
    int _generation;

    public ItemThumbnailService(IThumbnailPainter painter)
    {
        _painter = painter;
    }

    /// <summary>
    /// The size an icon covering <paramref name="square"/> pixels is drawn from: the smallest
    /// picture at least a quarter bigger, or the biggest there is.
    /// </summary>
    public static int SizeClassFor(float square)
    {
        float wanted = square * 1.25f;
        for (int i = 0; i < Sizes.Length; i++)
        {
            if (Sizes[i] >= wanted)
            {
                return i;
            }
        }
        return Sizes.Length - 1;
    }

    public Tally Counts => new(
        _entries.Values.Count(e => e.Stage == Stage.Queued),
        _entries.Values.Count(e => e.Stage == Stage.Finishing),
        _entries.Values.Count(e => e.Stage == Stage.Ready),
        _entries.Values.Count(e => e.Stage == Stage.Failed));

    /// <summary>
    /// The item's picture for an icon of <paramref name="square"/> UI points. False when the item
    /// has been given up on; true with no picture while it is being made (it is queued on the
    /// first ask), and true with the picture once it is ready.
    /// </summary>
    public bool TryGet(ItemDefinition item, float square, out UiPicture? picture)
    {
        picture = null;
        var entry = EntryFor(item);
        switch (entry.Stage)
        {
            case Stage.Failed:
                return false;
            case Stage.Ready:
                picture = entry.Pictures![SizeClassFor(square * ItemThumbnails.UiScale)];
                return true;
            default:
                return true;
        }
    }

    /// <summary>Queues the items' pictures ahead of their icons being drawn.</summary>
    public void Prefetch(IEnumerable<ItemDefinition?> items)
    {
        foreach (var item in items)
        {
            if (item != null)
            {
                EntryFor(item);
            }
        }
    }

    /// <summary>
    /// One frame's work: takes in the finished pictures, spending no more than
    /// <paramref name="budgetMs"/> on them past the first, and draws at most one queued item.
    /// </summary>
    public void Pump(double budgetMs = 2.0)
    {
        Collect(budgetMs);
        DrawOne();
    }

    /// <summary>Draws and finishes everything asked for so far, waiting for the workers.</summary>
    public void Settle()
    {
        while (true)
        {
            DrawOne();
            WaitForFinishes();
            Collect(double.PositiveInfinity);
            if (_queue.Count == 0 && _finishing.Count == 0)
            {
                return;
            }
        }
    }

    /// <summary>Forgets every picture and everything asked for; finishes still out are dropped as they land.</summary>
    public void Clear()
    {
        _entries.Clear();
        _queue.Clear();
        _generation++;
    }

    /// <summary>Waits for every finish out on a worker to land; false when one has not within ten seconds.</summary>
    public bool WaitForFinishes()
    {
        var tasks = _finishing.Select(f => (Task)f.Finish).ToArray();
        try
        {
            return tasks.Length == 0 || Task.WaitAll(tasks, TimeSpan.FromSeconds(10));
        }
        catch (AggregateException)
        {
            // A failed finish has landed too; it is taken in as a failure when collected.
            return tasks.All(t => t.IsCompleted);
        }
    }

    /// <summary>Forgets the pictures of a machine's items, so a machine rebuilt in place is drawn afresh.</summary>
    public void ForgetVehicle(string vehicle)
    {
        foreach (var (signature, entry) in _entries.ToList())
        {
            if (entry.Item.Category == ItemCategory.Vehicle
                && string.Equals(entry.Item.Vehicle, vehicle, StringComparison.OrdinalIgnoreCase))
            {
                _entries.Remove(signature);
            }
        }
    }

    Entry EntryFor(ItemDefinition item)
    {
        long signature = ItemThumbnails.SignatureOf(item);
        if (!_entries.TryGetValue(signature, out var entry))
        {
            entry = new Entry { Item = item.Clone(), Stage = Stage.Queued };
            _entries[signature] = entry;
            _queue.Enqueue(signature);
        }
        return entry;
    }

    void DrawOne()
    {
        while (_queue.Count > 0)
        {
            long signature = _queue.Dequeue();
            // An item forgotten or cleared since it was queued is passed over.
            if (!_entries.TryGetValue(signature, out var entry) || entry.Stage != Stage.Queued)
            {
                continue;
            }
            byte[] colour;
            float[] depth;
            try
            {
                (colour, depth) = _painter.Draw(entry.Item);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Thumbnail of {entry.Item.Id} could not be drawn: {ex.Message}");
                entry.Stage = Stage.Failed;
                return;
            }
            entry.Stage = Stage.Finishing;
            _finishing.Add((signature, _generation, Task.Run(() => _painter.FinishAll(colour, depth, Sizes))));
            return;
        }
    }

    void Collect(double budgetMs)
    {
        long start = Stopwatch.GetTimestamp();
        bool first = true;
        for (int i = 0; i < _finishing.Count; i++)
        {
            var (signature, generation, finish) = _finishing[i];
            if (!finish.IsCompleted)
            {
                continue;
            }
            if (!first && Stopwatch.GetElapsedTime(start).TotalMilliseconds > budgetMs)
            {
                return;
            }
            first = false;
            _finishing.RemoveAt(i--);
            // A finish begun before a Clear belongs to a world that is gone.
            if (generation != _generation || !_entries.TryGetValue(signature, out var entry) || entry.Stage != Stage.Finishing)
            {
                continue;
            }
            if (!finish.IsCompletedSuccessfully)
            {
                Console.WriteLine($"Thumbnail of {entry.Item.Id} could not be finished: {finish.Exception?.GetBaseException().Message}");
                entry.Stage = Stage.Failed;
                continue;
            }
            byte[][] sized = finish.Result;
            var pictures = new UiPicture[Sizes.Length];
            for (int s = 0; s < Sizes.Length; s++)
            {
                var picture = new UiPicture(Sizes[s], Sizes[s]) { Transparent = true };
                Buffer.BlockCopy(sized[s], 0, picture.Rgba, 0, Math.Min(sized[s].Length, picture.Rgba.Length));
                picture.Version++;
                pictures[s] = picture;
            }
            entry.Pictures = pictures;
            entry.Stage = Stage.Ready;
        }
    }
}
