namespace Belnozo.Items;

/// <summary>
/// A store that works on its own: flax is put in, batches of it are worked for a while, and
/// linen comes out onto a tray. A finished batch waits while the tray has no room for it.
/// </summary>
public sealed class Mill
{
    /// <summary>
    /// Saved is the save-file form of a mill's state. Restore clamps each value into its range.
    /// </summary>
    public sealed class Saved
    {
        public int Waiting { get; set; }
        public int Working { get; set; }
        public float Remaining { get; set; }
        public int Tray { get; set; }
        public float BatchSeconds { get; set; }
    }

    public const string FlaxId = "material_flax";
    public const string LinenId = "material_linencream";

    public const int BatchSize = 5;
    public const int Capacity = 99;
    public const int TrayCapacity = 99;

    /// <summary>How long a batch takes at the largest mill.</summary>
    public const float GreatBatchSeconds = 15f;
    /// <summary>How long a batch takes at the smallest mill.</summary>
    public const float SmallBatchSeconds = 22.5f;

    public int Waiting { get; private set; }
    public int Working { get; private set; }
    public float Remaining { get; private set; }
    public int Tray { get; private set; }

    /// <summary>Time a batch takes at this mill.</summary>
    public float BatchSeconds { get; set; } = GreatBatchSeconds;

    /// <summary>
    /// Turning is false while a finished batch is held back by a full tray, because Remaining is
    /// then 0 while Working stays above 0.
    /// </summary>
    public bool Turning => Working > 0 && Remaining > 0f;
    public int Room => Capacity - Waiting;
    public float Progress => Working > 0 && BatchSeconds > 0f
        ? Math.Clamp(1f - Remaining / BatchSeconds, 0f, 1f)
        : 0f;

    /// <summary>Puts flax in if there is room; the full store refuses whatever does not fit.</summary>
    public int Put(int count)
    {
        var moved = Math.Clamp(count, 0, Room);
        Waiting += moved;
        // A batch starts at once if the mill was idle.
        Start();
        return moved;
    }

    public int TakeBack(int count)
    {
        var moved = Math.Clamp(count, 0, Waiting);
        Waiting -= moved;
        return moved;
    }

    public int TakeLinen(int count)
    {
        var moved = Math.Clamp(count, 0, Tray);
        Tray -= moved;
        return moved;
    }

    public void Tick(float dt)
    {
        if (dt <= 0f) return;
        Start();

        while (Working > 0 && dt > 0f)
        {
            if (Remaining > dt)
            {
                Remaining -= dt;
                return;
            }

            // Time left over after a batch finishes goes on into the next batch, so one long tick
            // can finish several batches.
            dt -= Remaining;
            Remaining = 0f;
            // The batch is held whole rather than split when the tray has no room. TakeLinen does
            // not restart it; the next Tick does.
            if (Tray + Working > TrayCapacity) return;
            Tray += Working;
            Working = 0;
            Start();
        }
    }

    private void Start()
    {
        if (Working > 0 || Waiting == 0) return;
        Working = Math.Min(BatchSize, Waiting);
        Waiting -= Working;
        // The 0.01 s floor keeps a zero batch time from finishing batches without any time
        // passing.
        Remaining = MathF.Max(0.01f, BatchSeconds);
    }

    public Saved Capture() => new()
    {
        Waiting = Waiting, Working = Working, Remaining = Remaining, Tray = Tray,
        BatchSeconds = BatchSeconds,
    };

    public void Restore(Saved? saved)
    {
        Waiting = Working = Tray = 0;
        Remaining = 0f;
        if (saved is null) return;
        // A missing or zero batch time keeps the mill's current setting.
        if (saved.BatchSeconds > 0f) BatchSeconds = Math.Clamp(saved.BatchSeconds, 1f, 600f);
        Waiting = Math.Clamp(saved.Waiting, 0, Capacity);
        Working = Math.Clamp(saved.Working, 0, BatchSize);
        Tray = Math.Clamp(saved.Tray, 0, TrayCapacity);
        // Remaining is clamped to BatchSeconds only after BatchSeconds has been restored, so the
        // two agree.
        Remaining = Working > 0 ? Math.Clamp(saved.Remaining, 0f, BatchSeconds) : 0f;
    }
}
