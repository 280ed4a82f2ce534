using System.Numerics;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Belnozo.Audio;

/// <summary>
/// Background music: one playlist per mood, crossfading between two slots. After an exploring
/// track ends there is a quiet gap before the next one. With no audio engine it is silent.
///
/// Each track streams from disk, plays once through, and the manager moves on. A track that is
/// interrupted before it finishes is remembered where it got to, so it can carry on from there.
/// </summary>
public sealed class MusicManager : IDisposable
{
    /// <summary>How long two tracks spend handing off.</summary>
    private const float CrossfadeSeconds = 2.5f;

    private readonly MusicLibrary _library;
    private readonly AudioEngine _engine;
    private MusicCategory? _playingCategory;
    private readonly bool _available;

    /// <summary>The farm's song, by its name rather than its order in the folder.</summary>
    public const string FarmSong = "Whispering Peaks";

    /// <summary>How fast the story's own level moves toward its target (share of it per second).</summary>
    public const float StoryLevelPerSecond = 1f;
    private IReadOnlyDictionary<MusicCategory, IReadOnlyList<string>>? _override;

    /// <summary>The title's playlist, or null when there are no menu tracks.</summary>
    public IReadOnlyDictionary<MusicCategory, IReadOnlyList<string>>? TitlePlaylists { get; }

    /// <summary>The farm's playlist, or null when the farm song is not found.</summary>
    public IReadOnlyDictionary<MusicCategory, IReadOnlyList<string>>? FarmPlaylists { get; }

    /// <summary>Master music volume.</summary>
    public float Volume { get; set; } = 1f;

    /// <summary>The story's own level, 0 to 1, applied to every mood and score.</summary>
    public float StoryLevel
    {
        get => _storyLevel;
        set => _storyLevel = Math.Clamp(value, 0f, 1f);
    }

    /// <summary>
    /// The story level actually applied right now. It slides toward <see cref="StoryLevel"/> and is
    /// only ever used to build a mixer gain.
    /// </summary>
    internal float StoryLevelNow { get; private set; } = 1f;

    /// <summary>How the story's own gain should move this frame — set at once, or held where
    /// it is, or eased toward its target (see <see cref="Update"/>).</summary>
    internal static float StoryLevelFrom(float now, float target, bool hushed, bool moodsSounding, float dt)
    {
        // A hush must not let a rising story level make fading moods louder. While moods still
        // sound, the level is held where it is. Once nothing sounds, it jumps straight to the
        // target so the next mood starts at its proper level.
        if (hushed && target > now)
        {
            // For example, now 0.3 and target 1 while hushed: it stays 0.3 if a slot is active, or
            // becomes 1 if none is.
            return moodsSounding ? now : target;
        }
        return ScoreRules.Faded(now, target, StoryLevelPerSecond, dt);
    }

    /// <summary>How long the quiet between two exploring tracks lasts.</summary>
    public const float PeaceGapSeconds = 15f;
    private readonly MusicDirector _director = new(4f);
    private readonly Dictionary<MusicCategory, int> _trackCursor = new();

    /// <summary>How far a track had got when something else came in to play.</summary>
    private readonly Dictionary<string, TimeSpan> _resumePositions = new();

    private readonly Slot[] _slots = [new Slot(), new Slot()];
    private readonly MusicGap _gap = new(PeaceGapSeconds);
    private AudioFileReader? _scoreReader;
    private VolumeSampleProvider? _scoreProvider;
    private MuffleSampleProvider? _scoreMuffle;
    private float _muffle;
    private float _scoreVolume;
    private float _scoreTarget;
    private float _scoreRate;
    private float _scoreGain = 1f;
    private bool _scoreHeld;
    private bool _hushed;
    private float _storyLevel = 1f;
    private List<string>? _scoreList;
    private int _scoreAt;
    /// <summary>How long a score takes to hand over to the one after it.</summary>
    public const float ScoreHandOverSeconds = 0.6f;
    private bool _dropWhenSilent;
    private bool _scoreLoops;

    public MusicManager(string musicRoot, AudioEngine engine)
    {
        _library = new MusicLibrary(musicRoot);
        _engine = engine;
        // A null engine counts as unavailable, and every music call then stays silent.
        _available = engine?.Available ?? false;

        // Menu tracks are served as the exploring mood, since that is the only mood the title
        // uses.
        TitlePlaylists = _library.MenuTracks.Count > 0
            ? new Dictionary<MusicCategory, IReadOnlyList<string>> { [MusicCategory.Explore] = _library.MenuTracks }
            : null;

        string? farmSong = _library.Resolve(FarmSong);
        FarmPlaylists = farmSong is not null
            ? new Dictionary<MusicCategory, IReadOnlyList<string>> { [MusicCategory.Explore] = [farmSong] }
            : null;
    }

    /// <summary>
    /// Hands over what should play instead of the built-in playlists; <c>null</c> to use the
    /// library's. A category the playlists do not cover still falls back to the library. The song
    /// that was playing carries on when the new playlists hold it too (see <see cref="CarryOn"/>).
    /// </summary>
    public void UsePlaylists(IReadOnlyDictionary<MusicCategory, IReadOnlyList<string>>? playlists)
    {
        // Asking for what is already in force must change nothing.
        if (SamePlaylists(_override, playlists))
            return;

        _override = playlists;
        foreach (MusicCategory category in Enum.GetValues<MusicCategory>())
            _trackCursor[category] = 0;
        if (CarryOn())
            return;

        // Let the next update start the mood's own song.
        _playingCategory = null;
    }

    /// <summary>
    /// Keeps the song that was playing when it is also on the new playlist for the playing mood,
    /// pointing that mood's cursor at it. False when there is nothing to carry on.
    /// </summary>
    private bool CarryOn()
    {
        if (_playingCategory is not { } mood)
            return false;
        // Only a slot still heading up (target above 0) for the playing mood counts. A slot
        // already fading out is not carried on.
        Slot? active = Array.Find(_slots, s => s.Active && s.TargetVolume > 0 && s.Category == mood);
        if (active is null)
            return false;
        IReadOnlyList<string> tracks = PlaylistFor(mood);
        int at = SongAt(tracks, active.Path);
        if (at < 0)
            return false;
        _trackCursor[mood] = at;
        // The slot takes the new list's spelling of the path, so later resume positions and cursor
        // moves use the new list's key. A song matched only by file name may sit in another
        // folder.
        active.Path = tracks[at];
        return true;
    }

    /// <summary>Which song in the list is this file, by file name; -1 when none.</summary>
    internal static int SongAt(IReadOnlyList<string> tracks, string path)
    {
        // The directory is ignored, so the same file name in two folders counts as the same song,
        // compared without regard to case.
        string drop = Path.GetFileName(path);
        for (int i = 0; i < tracks.Count; i++)
            if (string.Equals(Path.GetFileName(tracks[i]), drop, StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    /// <summary>Two sets of playlists say the same thing — the same moods, the same songs, in the same order. Compared by content, not by reference.</summary>
    internal static bool SamePlaylists(IReadOnlyDictionary<MusicCategory, IReadOnlyList<string>>? a,
                                       IReadOnlyDictionary<MusicCategory, IReadOnlyList<string>>? b)
    {
        // This also covers both being null.
        if (ReferenceEquals(a, b))
            return true;
        if (a is null || b is null || a.Count != b.Count)
            return false;
        foreach ((MusicCategory category, IReadOnlyList<string> songs) in a)
            if (!b.TryGetValue(category, out IReadOnlyList<string>? other) || !songs.SequenceEqual(other!, StringComparer.OrdinalIgnoreCase))
                return false;
        return true;
    }

    private IReadOnlyList<string> PlaylistFor(MusicCategory category) =>
        InForce(_override, category, _library.TracksFor);

    /// <summary>The songs a mood is played out of right now: the override's list for it if it has a non-empty one, else <paramref name="library"/>'s.</summary>
    internal static IReadOnlyList<string> InForce(
        IReadOnlyDictionary<MusicCategory, IReadOnlyList<string>>? overrides,
        MusicCategory category,
        Func<MusicCategory, IReadOnlyList<string>> library) =>
        overrides is not null && overrides.TryGetValue(category, out IReadOnlyList<string>? songs) && songs.Count > 0
            ? songs
            : library(category);

    /// <summary>
    /// The mood that should be sounding, out of the one asked for: in a dungeon with music of its
    /// own, combat and boss moods stay on the dungeon's music unless the override has songs for them.
    /// </summary>
    internal static MusicCategory Settle(MusicCategory desired, bool inDungeon,
        IReadOnlyDictionary<MusicCategory, IReadOnlyList<string>>? overrides, bool hasDungeonMusic) =>
        inDungeon && desired is MusicCategory.Combat or MusicCategory.Boss
            && !Authored(overrides, desired) && hasDungeonMusic
            ? MusicCategory.Dungeon
            : desired;

    private static bool Authored(IReadOnlyDictionary<MusicCategory, IReadOnlyList<string>>? overrides, MusicCategory mood) =>
        overrides is not null && overrides.TryGetValue(mood, out IReadOnlyList<string>? songs) && songs.Count > 0;

    private bool HasPlaylist(MusicCategory category) => PlaylistFor(category).Count > 0;

    /// <summary>
    /// The mood that should be sounding (once the crossfade has finished) — exposed so a test can
    /// confirm which music takes over a given situation.
    /// </summary>
    internal MusicCategory Mood { get; private set; }

    /// <summary>Call once a frame. <paramref name="playerInCombat"/> is a fact about the player; the manager adds its own notion of setting music down (see MusicDirector).</summary>
    public void Update(float dt, bool playerInCombat, bool inDungeon = false, bool bossFight = false)
    {
        StoryLevelNow = StoryLevelFrom(StoryLevelNow, _storyLevel, Hushed,
            Array.Exists(_slots, s => s.Active), dt);
        TickScore(dt);

        bool dungeonHasMusic = HasPlaylist(MusicCategory.Dungeon);
        // This asks whether a combat mood would survive Settle here. When the dungeon's music
        // would replace it, the director is never told of a fight, so it builds up no fight of its
        // own to set down later.
        bool fightCounts = Settle(MusicCategory.Combat, inDungeon, _override, dungeonHasMusic) == MusicCategory.Combat;
        // Settle runs on the director's answer too. A boss or combat mood picked inside a dungeon
        // is therefore turned back into the dungeon's music when the override has no songs for it.
        Mood = Settle(_director.Update(dt, playerInCombat && fightCounts, inDungeon, bossFight), inDungeon, _override, dungeonHasMusic);
        if (!_available)
            return;

        // While hushed every mood fades out.
        if (Hushed)
        {
            foreach (Slot silenced in _slots)
                silenced.TargetVolume = 0;
            TickFades(dt);
            return;
        }

        MusicCategory desired = Mood;

        switch (ScoreRules.Rule(ScoreActive, _scoreHeld, desired))
        {
            case ScoreRule.None:
                break;
            case ScoreRule.Alone:
                // A held score plays alone. The slots fade out but stay playing until they are
                // retired.
                foreach (Slot muted in _slots)
                    muted.TargetVolume = 0;
                TickFades(dt);
                return;
            case ScoreRule.Waits:
                TickFades(dt);
                return;
            case ScoreRule.GivesWay:
                // This fades out only a score still heading up, so a score already fading keeps
                // its own pace.
                if (_scoreTarget > 0)
                    FadeScore(0, CrossfadeSeconds);
                break;
        }

        // The quiet between exploring tracks is left to the gap.
        if (!(_gap.Waiting && desired == MusicCategory.Explore)
            && _playingCategory != desired && HasPlaylist(desired))
        {
            BeginTransition(desired, resume: true);
        }

        TickFades(dt);
        TickGap(dt);
        AdvanceIfTrackFinished();
    }

    private void TickGap(float dt)
    {
        if (!_gap.Elapsed(dt))
            return;

        IReadOnlyList<string> tracks = PlaylistFor(MusicCategory.Explore);
        if (tracks.Count == 0)
            return;

        // The cursor wraps. For example, with 3 songs, cursor 2 moves to 0.
        _trackCursor[MusicCategory.Explore] =
            (_trackCursor.GetValueOrDefault(MusicCategory.Explore) + 1) % tracks.Count;
        BeginTransition(MusicCategory.Explore, resume: false);
    }

    // Start a new track for the given category in an idle slot, leaving the other to fade out.
    // When `resume`, a song that was interrupted earlier continues from where it had got to.
    private void BeginTransition(MusicCategory category, bool resume)
    {
        IReadOnlyList<string> tracks = PlaylistFor(category);
        if (tracks.Count == 0)
            return;

        // The cursor is taken modulo the list length because the list in force may have shrunk
        // since the cursor was set. For example, cursor 5 with 3 songs gives song 2.
        int at = _trackCursor.GetValueOrDefault(category) % tracks.Count;
        // The incoming slot is an idle slot if there is one. Otherwise it is one already fading
        // out. Only then is it slot 0, which cuts off whatever slot 0 was playing.
        Slot incoming = Array.Find(_slots, s => !s.Active)
                     ?? Array.Find(_slots, s => s.TargetVolume <= 0)
                     ?? _slots[0];

        // A resume position is only used when asked for. The gap and a natural end pass false, so
        // the next song always starts from its beginning.
        TimeSpan? resumeAt = resume && _resumePositions.TryGetValue(tracks[at], out TimeSpan position) ? position : null;
        if (!LoadInto(incoming, tracks[at], category, resumeAt))
        {
            // A failed exploring track starts the quiet gap, so exploring is tried again through
            // the gap rather than being left with nothing.
            if (category == MusicCategory.Explore)
                _gap.Begin();
            return;
        }

        foreach (Slot slot in _slots)
            if (slot != incoming)
                slot.TargetVolume = 0;
        incoming.TargetVolume = 1;
        // A track that starts cancels any pending gap, so the gap cannot start a second exploring
        // track over it.
        _gap.Cancel();
        _playingCategory = category;
    }

    // Loads `path` into an audio slot, starting the provider silent. Returns false on failure.
    // Whatever `slot` played before is taken out of the mix first (see Retire).
    private bool LoadInto(Slot slot, string path, MusicCategory category, TimeSpan? resumeAt)
    {
        try
        {
            // Retiring first records where the slot's old song had got to and takes its provider
            // out of the mixer before the slot is reused.
            Retire(slot);

            AudioFileReader reader = new(path);
            // A remembered position at or past the file's end is ignored and the song plays from
            // the start.
            if (resumeAt is { } at && at < reader.TotalTime)
                reader.CurrentTime = at;

            // The provider joins the mix silent. TickFades raises it at the crossfade rate once a
            // target is set.
            VolumeSampleProvider provider = new(Normalize(reader)) { Volume = 0 };

            slot.Reader = reader;
            slot.Provider = provider;
            slot.Category = category;
            slot.Path = path;
            slot.CurrentVolume = 0;
            slot.TargetVolume = 0;
            _engine.AddInput(provider);
            Console.WriteLine($"Music: now playing '{Path.GetFileNameWithoutExtension(path)}' ({category}).");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Music track failed to load '{Path.GetFileName(path)}': {ex.Message}");
            return false;
        }
    }

    // A finished provider must come out of the mixer, or it keeps being pulled for samples forever.
    private void Retire(Slot slot)
    {
        if (!slot.Active)
            return;

        // A track interrupted before its end is remembered where it got to; a finished one is forgotten.
        if (WorthResuming(slot.Reader.Position, slot.Reader.Length, slot.Reader.WaveFormat.AverageBytesPerSecond))
            _resumePositions[slot.Path] = slot.Reader.CurrentTime;
        else
            _resumePositions.Remove(slot.Path);

        // The provider leaves the mixer before its reader is disposed, so the mixer never reads
        // from a disposed stream.
        _engine.RemoveInput(slot.Provider!);
        slot.Reader.Dispose();
        slot.Reader = null;
        slot.Provider = null;
    }

    /// <summary>
    /// NAudio's mixer insists its inputs agree exactly on sample rate and channel count, so every
    /// track is widened to the mixer format before it joins the bus.
    /// </summary>
    private static ISampleProvider Normalize(ISampleProvider source)
    {
        ISampleProvider normalized = source;
        if (normalized.WaveFormat.Channels == 1)
            normalized = new MonoToStereoSampleProvider(normalized);
        if (normalized.WaveFormat.SampleRate != MixerFormat.SampleRate)
            normalized = new WdlResamplingSampleProvider(normalized, MixerFormat.SampleRate);
        return normalized;
    }

    private void TickFades(float dt)
    {
        // For example, dt 0.1 gives a step of 0.04, so a full 0-to-1 fade takes 2.5 s.
        float step = dt / CrossfadeSeconds;
        foreach (Slot slot in _slots)
        {
            if (!slot.Active)
                continue;

            slot.CurrentVolume = slot.TargetVolume > slot.CurrentVolume
                ? MathF.Min(slot.TargetVolume, slot.CurrentVolume + step)
                : MathF.Max(slot.TargetVolume, slot.CurrentVolume - step);

            // The heard level is slot × master × story level. For example, 0.5 × 0.8 × 1 = 0.4.
            slot.Provider!.Volume = slot.CurrentVolume * Volume * StoryLevelNow;

            // A slot that has faded fully out is retired here, which frees it for the next
            // transition.
            if (slot.TargetVolume <= 0 && slot.CurrentVolume <= 0)
                Retire(slot);
        }
    }

    /// <summary>Whether a stream is within a quarter of a second (at least one byte) of its end.</summary>
    internal static bool TrackFinished(long position, long length, int bytesPerSecond) =>
        position + Math.Max(1, bytesPerSecond / 4) >= length;

    /// <summary>Whether an interrupted song is worth remembering for later (see <see cref="_resumePositions"/>).</summary>
    internal static bool WorthResuming(long position, long length, int bytesPerSecond) =>
        !TrackFinished(position, length, bytesPerSecond);

    private void AdvanceIfTrackFinished()
    {
        // Only the slot with a full target decides when a song ends. A slot that is fading out is
        // ignored.
        Slot? active = Array.Find(_slots, s => s.Active && s.TargetVolume >= 1);
        if (active?.Reader is null || !TrackFinished(active.Reader.Position, active.Reader.Length, active.Reader.WaveFormat.AverageBytesPerSecond))
            return;

        if (active.Category == MusicCategory.Explore)
        {
            // Exploring music enters a quiet gap instead of changing straight away.
            Retire(active);
            _playingCategory = null;
            _gap.Begin();
            return;
        }

        IReadOnlyList<string> tracks = PlaylistFor(active.Category);
        if (tracks.Count == 0)
        {
            Retire(active);
            _playingCategory = null;
            return;
        }

        // The cursor wraps. For example, with 3 songs, cursor 2 moves to 0.
        _trackCursor[active.Category] =
            (_trackCursor.GetValueOrDefault(active.Category) + 1) % tracks.Count;
        BeginTransition(active.Category, resume: false);
    }

    // -- The score (see PlayScore) ------------------------------------------

    /// <summary>How much a score is muffled, 0 (clear) to 1.</summary>
    public float ScoreMuffle
    {
        get => _muffle;
        set
        {
            _muffle = Math.Clamp(value, 0f, 1f);
            if (_scoreMuffle is { } m)
                m.Amount = _muffle;
        }
    }

    /// <summary>What a score plays at on its own account, over the master volume. Never negative.</summary>
    public float ScoreGain { get => _scoreGain; set => _scoreGain = MathF.Max(0, value); }

    public bool ScoreActive => _scoreReader is not null;

    /// <summary>
    /// While hushed every mood fades out. Coming out of it with no slot playing makes the next
    /// update ask for the mood again.
    /// </summary>
    public bool Hushed
    {
        get => _hushed;
        set
        {
            // A hush that emptied every slot leaves nothing to fade back in, so the mood is asked
            // for again.
            if (_hushed && !value && !_slots.Any(s => s.Active))
                _playingCategory = null;
            _hushed = value;
        }
    }

    public TimeSpan? ScorePosition => _scoreReader?.CurrentTime;
    public TimeSpan? ScoreLength => _scoreReader?.TotalTime;
    public float ScoreVolume => _scoreVolume;

    /// <summary>
    /// Plays a score, replacing any score already playing. While it is held, the moods beneath it
    /// follow <see cref="ScoreRules.Rule"/>.
    /// </summary>
    /// <param name="from">Where in the file to begin.</param>
    /// <param name="gain">What it plays at on its own account, over the master volume. See <see cref="ScoreGain"/>.</param>
    /// <param name="loop">Whether the score starts again (or goes on through its list) when it ends.</param>
    public bool PlayScore(string path, TimeSpan from, float fadeInSeconds, float gain = 1f, bool loop = false)
    {
        if (!_available)
            return false;

        // Any old score is dropped first, so two score providers never sit in the mixer at once.
        DropScore();
        try
        {
            AudioFileReader reader = new(path);
            // A start at zero, before zero, or at or past the end leaves the reader at its
            // beginning.
            if (from > TimeSpan.Zero && from < reader.TotalTime)
                reader.CurrentTime = from;

            _scoreReader = reader;
            _scoreMuffle = new MuffleSampleProvider(Normalize(reader)) { Amount = _muffle };
            _scoreProvider = new VolumeSampleProvider(_scoreMuffle) { Volume = 0 };
            _scoreVolume = 0;
            _scoreGain = MathF.Max(0, gain);
            _scoreHeld = true;
            _scoreLoops = loop;
            FadeScore(1, fadeInSeconds);
            _engine.AddInput(_scoreProvider);
            Console.WriteLine($"Music: the score '{Path.GetFileNameWithoutExtension(path)}' from {from.TotalSeconds:F1} s.");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"The score failed to load '{Path.GetFileName(path)}': {ex.Message}");
            // A reader opened before the failure is released, and no half-built score is left
            // behind.
            DropScore();
            return false;
        }
    }

    /// <summary>
    /// Plays a list of scores one after the other, looping the whole list, from the start. When
    /// the list has one song, the same thing as a looping <see cref="PlayScore"/>.
    /// </summary>
    public bool PlayScores(IReadOnlyList<string> paths, float fadeInSeconds, float gain = 1f)
    {
        // The first song plays as a looping score, so a one-song list simply loops. Only lists of
        // two or more keep a copy to step through.
        if (paths.Count == 0 || !PlayScore(paths[0], TimeSpan.Zero, fadeInSeconds, gain, loop: true))
            return false;
        _scoreList = paths.Count > 1 ? [.. paths] : null;
        _scoreAt = 0;
        return true;
    }

    /// <summary>The path of the list's score playing right now — null when no list is playing.</summary>
    public string? ScoreListNow => _scoreList is { } list ? list[_scoreAt] : null;

    /// <summary>Moves on to the next score of the list that can be opened; when none can, starts
    /// the current one again.</summary>
    private void NextScore(List<string> list)
    {
        for (int step = 1; step <= list.Count; step++)
        {
            int at = ScoreRules.NextInList(_scoreAt, list.Count, step);
            AudioFileReader reader;
            try
            {
                reader = new AudioFileReader(list[at]);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"The score failed to load '{Path.GetFileName(list[at])}': {ex.Message}");
                continue;
            }
            // The old score is only swapped out once the new file has opened, so a file that fails
            // leaves the current score playing.
            if (_scoreProvider is not null)
                _engine.RemoveInput(_scoreProvider);
            _scoreReader?.Dispose();
            _scoreReader = reader;
            _scoreMuffle = new MuffleSampleProvider(Normalize(reader)) { Amount = _muffle };
            _scoreProvider = new VolumeSampleProvider(_scoreMuffle) { Volume = 0 };
            _scoreAt = at;
            // The next score fades up to the same target from silence over the hand-over time. If
            // the score was fading out, it stays out.
            float carried = _scoreTarget;
            _scoreVolume = 0;
            FadeScore(carried, ScoreHandOverSeconds);
            _engine.AddInput(_scoreProvider);
            Console.WriteLine($"Music: the score goes on to '{Path.GetFileNameWithoutExtension(list[at])}'.");
            return;
        }
        // Every file in the list failed to open.
        SeekScore(TimeSpan.Zero);
    }

    public void FadeScore(float target, float seconds)
    {
        _scoreTarget = Math.Clamp(target, 0f, 1f);
        // A zero or negative duration becomes an infinite rate, which Faded treats as a cut.
        _scoreRate = seconds <= 0 ? float.PositiveInfinity : 1f / seconds;
    }

    /// <summary>
    /// Moves the score to <paramref name="at"/>, clamped to the file, and puts its provider back
    /// into the mixer.
    /// </summary>
    public void SeekScore(TimeSpan at)
    {
        if (_scoreReader is not { } reader)
            return;

        reader.CurrentTime = at < TimeSpan.Zero ? TimeSpan.Zero : at > reader.TotalTime ? reader.TotalTime : at;
        // The provider is removed before it is added back, so it is never in the mixer twice. This
        // also returns it to the mix if the mixer dropped it on running dry.
        _engine.RemoveInput(_scoreProvider!);
        _engine.AddInput(_scoreProvider!);
    }

    /// <summary>
    /// Stops holding the score, so it may end on its own. A looping score is never let go here;
    /// only playing again, or <see cref="StopScore"/>, ends it.
    /// </summary>
    public void ReleaseScore()
    {
        if (ScoreRules.LetGo(_scoreLoops))
            _scoreHeld = false;
    }

    /// <summary>The fight is forgotten (see MusicDirector).</summary>
    public void ForgetTheFight() => _director.Forget();

    /// <summary>Fades a score away and then drops it, so what was playing before can come back.</summary>
    public void StopScore(float seconds)
    {
        if (!ScoreActive)
            return;
        _scoreHeld = false;
        FadeScore(0, seconds);
        // The score is dropped once it reaches silence, even if it is held again before then.
        _dropWhenSilent = true;
    }

    private void TickScore(float dt)
    {
        if (_scoreReader is not { } reader)
            return;

        _scoreVolume = ScoreRules.Faded(_scoreVolume, _scoreTarget, _scoreRate, dt);
        // The score's heard level is fade × master × score gain × story level.
        _scoreProvider!.Volume = _scoreVolume * Volume * _scoreGain * StoryLevelNow;

        bool finished = TrackFinished(reader.Position, reader.Length, reader.WaveFormat.AverageBytesPerSecond);

        // A finished looping score goes on only while it is held and still aimed at an audible
        // level. Otherwise it falls through to being dropped.
        if (finished && ScoreRules.LoopsAgain(_scoreLoops, _scoreHeld, _scoreTarget))
        {
            if (_scoreList is { } list)
                NextScore(list);
            else
                SeekScore(TimeSpan.Zero);
        }
        else if (finished && !_scoreHeld
            || _scoreVolume <= 0 && _scoreTarget <= 0 && (!_scoreHeld || _dropWhenSilent))
        {
            DropScore();
            // Clearing the playing mood makes the next Update start the mood beneath the score
            // again.
            _playingCategory = null;

            // Only a score that ran to its end starts the gap. A score that faded away does not.
            if (finished)
                _gap.Begin();
        }
    }

    private void DropScore()
    {
        if (_scoreProvider is not null)
            _engine?.RemoveInput(_scoreProvider);
        _scoreReader?.Dispose();
        _scoreReader = null;
        _scoreProvider = null;
        _scoreVolume = _scoreTarget = 0;
        // The gain goes back to 1 so a later score does not inherit this one's gain.
        _scoreGain = 1;
        _scoreHeld = false;
        _scoreLoops = false;
        _scoreList = null;
        _scoreAt = 0;
        _dropWhenSilent = false;
    }

    /// <summary>Whether a looping score is playing.</summary>
    public bool ScoreLoops => _scoreLoops && ScoreActive;

    public void Dispose()
    {
        // With no engine nothing was ever loaded, so there is nothing to release.
        if (!_available)
            return;

        foreach (Slot slot in _slots)
            slot.Reader?.Dispose();
        _scoreReader?.Dispose();
    }

    // The mixer runs at one rate and channel count for its whole life; every input is
    // normalized to this format (see Normalize).
    private static readonly WaveFormat MixerFormat = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);

    private sealed class Slot
    {
        public AudioFileReader? Reader;
        public VolumeSampleProvider? Provider;
        public MusicCategory Category;
        public float TargetVolume;
        public float CurrentVolume;
        public bool Active => Reader is not null;
        public string Path = "";
    }
}

/// <summary>
/// How a score and the moods beneath it share the music, and how a score fades and loops.
/// </summary>
public static class ScoreRules
{
    /// <summary>What a score does to the mood beneath it: a held score plays alone; a score that is
    /// no longer held lets an exploring mood wait and gives way to any other. None, when no score
    /// is playing at all.</summary>
    public static ScoreRule Rule(bool scoreActive, bool held, MusicCategory desired) =>
        scoreActive
            ? (held ? ScoreRule.Alone : (desired == MusicCategory.Explore ? ScoreRule.Waits : ScoreRule.GivesWay))
            : ScoreRule.None;

    /// <summary>Whether a finished score plays again (or goes on through its list): only a looping
    /// score that is still held and still fading toward an audible target.</summary>
    public static bool LoopsAgain(bool loops, bool held, float target) => loops && held && target > 0;

    /// <summary>The index <paramref name="step"/> places on from <paramref name="at"/>, wrapped to the list; 0 for an empty list.</summary>
    public static int NextInList(int at, int count, int step = 1) => count > 0 ? ((at + step) % count + count) % count : 0;

    /// <summary>Whether a score may be let go: every one but a looping one.</summary>
    public static bool LetGo(bool loops) => !loops;

    /// <summary>Moves toward the target at the given rate. An infinite rate is a cut, so
    /// <c>FadeScore(x, 0)</c> jumps straight to the target.</summary>
    public static float Faded(float volume, float target, float rate, float dt)
    {
        if (float.IsPositiveInfinity(rate))
            return target;
        // A negative dt moves nothing.
        float step = rate * MathF.Max(0, dt);
        // The result never overshoots the target in either direction.
        return target > volume ? MathF.Min(target, volume + step) : MathF.Max(target, volume - step);
    }
}

/// <summary>The names of the sounds a person makes, by gender.</summary>
public static class PersonVoice
{
    public static string Cry(Items.Gender gender) =>
        gender == Items.Gender.Female ? "npc_cry_female" : "npc_cry_male";

    public static string Hurt(Items.Gender gender) =>
        gender == Items.Gender.Female ? "npc_hurt_female" : "npc_hurt_male";
    public static string Herm(Items.Gender gender) =>
        gender == Items.Gender.Female ? "npc_herm_female" : "npc_herm";

    /// <summary>Every sound name <see cref="Cry"/>, <see cref="Hurt"/> and <see cref="Herm"/> can return.</summary>
    public static readonly string[] Sounds =
        Enum.GetValues<Items.Gender>().SelectMany(g => new[] { Cry(g), Hurt(g), Herm(g) }).ToArray();
}

/// <summary>
/// Something that plays one-shot sounds by name.
/// </summary>
public interface ISoundSink
{
    void Play(string name, float volume = 1f, float pitch = 1f);
    void PlayAt(string name, Vector3 position, float volume = 1f, float pitch = 1f);

    /// <summary>
    /// Plays a sound after <paramref name="seconds"/> and returns a ticket to cancel it with, or 0
    /// when it was not scheduled. By default it plays at once and returns 0.
    /// </summary>
    int PlayIn(string name, float seconds, float volume = 1f, float pitch = 1f)
    {
        // A sink without scheduling plays the sound at once and hands back 0, which Cancel
        // ignores.
        Play(name, volume, pitch);
        return 0;
    }

    /// <summary>Withdraws a sound scheduled by <see cref="PlayIn"/>. By default does nothing.</summary>
    void Cancel(int ticket) { }
}

/// <summary>
/// One-shot and looping sounds, by name. With no stage attached every call is silent; it never
/// stops the game.
/// </summary>
public static class Sfx
{
    private static SoundStage? _stage;

    /// <summary>Where the one-shot calls go while something is overriding the stage. Null in production.</summary>
    internal static ISoundSink? Override;

    /// <summary>Where the looping calls go while something is overriding the stage. Null in production.</summary>
    internal static ILoopSink? LoopOverride;

    /// <summary>Answers <see cref="Has"/> while set. Null in production.</summary>
    internal static Func<string, bool>? HasOverride;

    /// <summary>Answers <see cref="Lead"/> while set. Null in production.</summary>
    internal static float? LeadOverride;

    /// <summary>
    /// An override takes precedence over the stage while it is set.
    /// </summary>
    private static ISoundSink? Sink => Override ?? _stage;

    private static ILoopSink? LoopSink => LoopOverride ?? _stage;

    /// <summary>Whether a stage is attached.</summary>
    public static bool Ready => _stage != null;

    public static void Attach(SoundStage stage) => _stage = stage;

    /// <summary>Forgets the stage; calls are silent until one is attached again.</summary>
    public static void Detach() => _stage = null;

    /// <summary>Whether a sound exists to be played, without playing it. False when no stage is attached.</summary>
    public static bool Has(string name) => HasOverride is { } has ? has(name) : _stage?.Has(name) ?? false;

    public static void Play(string name, float volume = 1f, float pitch = 1f) =>
        Sink?.Play(name, volume, pitch);

    public static void PlayAt(string name, Vector3 position, float volume = 1f, float pitch = 1f) =>
      Sink?.PlayAt(name, position, volume, pitch);

    /// <summary>
    /// Plays a sound after a delay. <c>0</c> means it was not scheduled, and never a ticket to
    /// withdraw; <see cref="Cancel"/> accepts it anyway.
    /// </summary>
    public static int PlayIn(string name, float seconds, float volume = 1f, float pitch = 1f) =>
        Sink?.PlayIn(name, seconds, volume, pitch) ?? 0;

    public static void Cancel(int ticket) => Sink?.Cancel(ticket);

    /// <summary>
    /// How far ahead a <c>Play</c> is heard: see <see cref="SoundStage.Latency"/>; zero when no
    /// stage is attached.
    /// </summary>
    public static float Lead => LeadOverride ?? (_stage is null ? 0f : SoundStage.Latency);

    /// <summary>Play with a ±<paramref name="spread"/> random re-pitch.</summary>
    public static void PlayVaried(string name, float volume = 1f, float spread = 0.08f)
    {
        // The pitch is uniform in 1 ± spread. For example, spread 0.08 gives 0.92 to 1.08.
        float pitch = 1f + (Random.Shared.NextSingle() * 2f - 1f) * spread;
        Play(name, volume, pitch);
    }

    /// <summary>Positional version of <see cref="PlayVaried"/>.</summary>
    public static void PlayVariedAt(string name, Vector3 position, float volume = 1f, float spread = 0.08f)
    {
        // The pitch is uniform in 1 ± spread. For example, spread 0.08 gives 0.92 to 1.08.
        float pitch = 1f + (Random.Shared.NextSingle() * 2f - 1f) * spread;
        PlayAt(name, position, volume, pitch);
    }

    /// <summary>Start or update a keyed looping sound at a world position.</summary>
    public static void Loop(string handle, string name, Vector3 position, float volume = 1f, float pitch = 1f) =>
        LoopSink?.Loop(handle, name, position, volume, pitch);

    /// <summary>Stop a keyed looping sound, if playing.</summary>
    public static void StopLoop(string handle) => LoopSink?.StopLoop(handle);

    /// <summary>Stop every looping sound.</summary>
    public static void StopAllLoops() => LoopSink?.StopAllLoops();
}
