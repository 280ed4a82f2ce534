namespace Belnozo.Audio.Nature;

/// <summary>An insect bed's voice. It sets how many crickets chirp and in what pitch window, and
/// how many pulses make one call. It also sets how long each pulse and gap lasts, how far apart a
/// bout's calls fall, any trilling insects with their pitch and pulse rate, and the bed's
/// level.</summary>
internal sealed record CricketVoice(
    string Name,
    int Chirpers, float LowHz, float HighHz,
    int PulsesMin, int PulsesMax,
    float PulseMs, float PulseGapMs,
    float IntervalLow, float IntervalHigh,
    int Trillers, float TrillHz, float TrillRate,
    float Level)
{
    /// <summary>A clearing or forest floor: the common case — six field crickets.</summary>
    public static readonly CricketVoice Field =
        new("field", 6, 4200f, 5000f, 4, 5, 22f, 14f, 0.45f, 0.7f, 0, 0f, 0f, 0.62f);

    /// <summary>A woodland floor: four crickets and one trilling insect.</summary>
    public static readonly CricketVoice Woodland =
        new("woodland", 4, 4000f, 4700f, 3, 4, 22f, 15f, 0.5f, 0.8f, 1, 2900f, 48f, 0.71f);

    /// <summary>A dry scrubland: three high, short-pulsed chirpers with long pauses between
    /// calls.</summary>
    public static readonly CricketVoice Desert =
        new("desert", 3, 5200f, 6200f, 3, 3, 20f, 16f, 0.6f, 1f, 0, 0f, 0f, 1f);

    /// <summary>Sparse ground: three crickets at a quiet level.</summary>
    public static readonly CricketVoice Sparse =
        new("sparse", 3, 4400f, 5200f, 3, 4, 20f, 14f, 0.5f, 0.85f, 0, 0f, 0f, 0.6f);
}

/// <summary>A frog bed's voice: how many peepers, croakers and bullfrogs call, and the bed's
/// level.</summary>
internal sealed record FrogVoice(string Name, int Peepers, int Croakers, int Bulls, float Level)
{
    /// <summary>A marsh at night: a full chorus of all three kinds.</summary>
    public static readonly FrogVoice Marsh = new("marsh", 7, 6, 2, 0.54f);

    /// <summary>A marsh by day: no peepers, a few croakers and one bullfrog.</summary>
    public static readonly FrogVoice MarshDay = new("marsh_day", 0, 3, 1, Marsh.Level);

    /// <summary>A riverbank: a few peepers and croakers, no bullfrogs.</summary>
    public static readonly FrogVoice Riverbank = new("riverbank", 3, 2, 0, 0.49f);
}
