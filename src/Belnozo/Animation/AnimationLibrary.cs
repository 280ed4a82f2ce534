/*
 * Loads the shipped animation clips on first use and checks each one before keeping it. Load scans
 * a folder in ordinal name order, hands each file's text to Parse, and puts the file name in front
 * of every mistake. It then swaps in the new clip table, sorted id list and error list together,
 * and Clear swaps in empty ones. Parse reads the clip's top-level fields itself and passes each
 * track to Keys and each event to Event, all adding to one shared error list. A clip with any new
 * error is dropped. Number, Text, ColourOf and the enum lookups are the small readers they share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;

namespace Belnozo.Animation;

/// <summary>
/// Every clip in content/animations, one JSON file per clip, named by its id. Loading checks
/// each file against the authoring rules and keeps the ones that pass; the sentences a refused
/// file gets are the ones the animation guide uses, word for word.
/// </summary>
public static class AnimationLibrary
{
    /// <summary>
    /// The only top-level keys a clip may have. Any other key is reported as unknown without
    /// stopping the rest of the check, and this list is the one quoted in that error.
    /// </summary>
    static readonly string[] Fields = ["id", "duration", "blend", "fade", "hold", "move", "tracks", "events"];

    // Mechanics that span a stretch of the clip rather than happen at one instant.
    static readonly HashSet<string> Windows = new(StringComparer.Ordinal) { "strike", "chain", "mend" };

    // The mechanic each move is carried out by; the clip must fire it exactly once.
    static readonly Dictionary<MoveKind, string> MoveMechanic = new()
    {
        [MoveKind.Charge] = "charge",
        [MoveKind.Leap] = "slam",
        [MoveKind.Whirlwind] = "strike",
        [MoveKind.Chains] = "chain",
        [MoveKind.BoulderHeave] = "heave",
        [MoveKind.GroundSlam] = "rings",
        [MoveKind.Fissure] = "fissure",
        [MoveKind.Shackle] = "bind",
        [MoveKind.SummonKin] = "summon",
        [MoveKind.VenomSpit] = "spit",
        [MoveKind.Enrage] = "rage",
        [MoveKind.Regenerate] = "mend",
        [MoveKind.Burrow] = "sink",
        [MoveKind.Shriek] = "shriek",
        [MoveKind.TailSwipe] = "swipe",
        [MoveKind.VenomFall] = "fall",
        [MoveKind.TailWhack] = "whack",
    };

    /// <summary>
    /// Each of these tables is replaced by a new object rather than changed in place, so a reader
    /// holding one never sees it half filled. Load and Clear are the only writers.
    /// </summary>
    static volatile Dictionary<string, AnimationClip> _clips = new(StringComparer.Ordinal);
    static volatile string[] _ids = [];
    static volatile List<string> _lastErrors = [];
    // Whether a Load or a Clear has said what the library holds; until one has, the first look
    // reads the shipped clips from content/animations.
    static volatile bool _chosen;

    /// <summary>
    /// Clips, Ids and TryGet call this before they read, so the first of them loads the shipped
    /// folder unless Load or Clear has already run. LastErrors does not call it and stays empty
    /// until some load happens.
    /// </summary>
    static void Chosen()
    {
        if (!_chosen) Load(Path.Combine(Belnozo.Core.Paths.ContentRoot, "animations"));
    }

    /// <summary>Every loaded clip by id.</summary>
    public static IReadOnlyDictionary<string, AnimationClip> Clips { get { Chosen(); return _clips; } }

    /// <summary>The ids of every loaded clip, in name order.</summary>
    public static IReadOnlyList<string> Ids { get { Chosen(); return _ids; } }

    /// <summary>What the last <see cref="Load"/> refused, one line per mistake, each led by its file.</summary>
    public static IReadOnlyList<string> LastErrors => _lastErrors;

    /// <summary>The clip of that id, or null when none is loaded.</summary>
    public static AnimationClip? TryGet(string id)
    {
        Chosen();
        // A null id gives null before the dictionary is reached, because a dictionary lookup
        // throws on a null key.
        return id != null && _clips.TryGetValue(id, out AnimationClip? clip) ? clip : null;
    }

    /// <summary>
    /// Whether a sound name stands for the creature's own voice, which is chosen per creature
    /// rather than looked up in the sound bank.
    /// </summary>
    public static bool IsVoice(string name) => name is "voice" or "bigVoice";

    /// <summary>Empties the library.</summary>
    public static void Clear()
    {
        // The flag is set here so that a later Clips or TryGet does not load the shipped folder
        // over the emptied library.
        _chosen = true;
        _clips = new Dictionary<string, AnimationClip>(StringComparer.Ordinal);
        _ids = [];
        _lastErrors = [];
    }

    /// <summary>
    /// Reads every *.json in <paramref name="folder"/> in place of what was loaded before. A
    /// missing folder gives an empty library. <paramref name="soundHas"/> says whether a sound
    /// name is in the bank; with none, sound names are not checked.
    /// </summary>
    public static void Load(string folder, Func<string, bool>? soundHas = null)
    {
        // The library counts as chosen even when the folder is missing, so the empty result stands
        // and is not replaced by the shipped clips on the next look.
        _chosen = true;
        var clips = new Dictionary<string, AnimationClip>(StringComparer.Ordinal);
        var errors = new List<string>();
        if (Directory.Exists(folder))
        {
            // Ordinal ordering keeps the collected errors in the same order whatever order the
            // file system lists the files in.
            foreach (string path in Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                string file = Path.GetFileName(path);
                string id = Path.GetFileNameWithoutExtension(path);
                var mine = new List<string>();
                AnimationClip? clip = null;
                try
                {
                    // The file's name without .json is passed as the id, so a clip whose own id
                    // differs is refused. Kept clips therefore never share an id.
                    clip = Parse(File.ReadAllText(path), id, soundHas, mine);
                }
                catch (IOException ex)
                {
                    // Only read failures become an error line here, and such a file then has no
                    // clip.
                    mine.Add("could not be read (" + ex.Message + ")");
                }
                foreach (string error in mine)
                {
                    // Each mistake is led by its file name and a colon, which is what lets
                    // LastErrors tell files apart.
                    errors.Add($"{file}: {error}");
                }
                if (clip != null)
                {
                    clips[clip.Id] = clip;
                }
            }
        }
        foreach (string error in errors)
        {
            Console.WriteLine("content/animations/" + error);
        }
        // The new clips, ids and errors replace the old ones only after every file has been read.
        _clips = clips;
        _ids = clips.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray();
        _lastErrors = errors;
    }

    /// <summary>
    /// One clip from its JSON text. Every mistake found goes into <paramref name="errors"/>, and
    /// a clip with any mistake gives null. <paramref name="id"/> is the file's name, which the
    /// clip's own id must match.
    /// </summary>
    public static AnimationClip? Parse(string json, string id, Func<string, bool>? soundHas, List<string> errors)
    {
        // Errors are counted from here. A caller may pass a list that already holds other mistakes
        // and still get a clip when this text adds none.
        int before = errors.Count;
        JsonDocument doc;
        try
        {
            // Comments and trailing commas are accepted. Any other syntax error ends the check
            // with a single line.
            doc = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        }
        catch (JsonException ex)
        {
            errors.Add("not valid JSON (" + ex.Message + ")");
            return null;
        }
        // The document is disposed on every return below, the early ones included.
        using (doc)
        {
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                errors.Add("a clip must be one JSON object");
                return null;
            }

            // Unknown fields are reported and checking goes on, so one pass lists every mistake in
            // the file.
            foreach (JsonProperty p in root.EnumerateObject())
            {
                if (!Fields.Contains(p.Name))
                {
                    errors.Add($"unknown field \"{p.Name}\" (known: {string.Join(", ", Fields)})");
                }
            }

            // A missing or non-string id reads as the empty text and is reported as a mismatch
            // like a wrong id.
            string clipId = root.TryGetProperty("id", out JsonElement idElement) && idElement.ValueKind == JsonValueKind.String
                ? idElement.GetString()!
                : "";
            if (clipId != id)
            {
                errors.Add("\"id\" must match the file name");
            }

            // Number gives 0 when the field is absent and NaN when it is not a number. The test
            // written as !(duration > 0) catches both, along with negatives.
            float duration = Number(root, "duration", 0f);
            if (!(duration > 0f))
            {
                errors.Add("\"duration\" must be more than 0");
            }

            BlendMode blend = BlendMode.Replace;
            if (root.TryGetProperty("blend", out JsonElement blendElement) && blendElement.ValueKind != JsonValueKind.Null)
            {
                // A non-string value such as 2 is turned into its JSON text so the error can quote
                // it. Only the exact lower-case names are accepted.
                string name = blendElement.ValueKind == JsonValueKind.String ? blendElement.GetString()! : blendElement.ToString();
                if (name == "replace") blend = BlendMode.Replace;
                else if (name == "add") blend = BlendMode.Add;
                else errors.Add($"unknown blend \"{name}\" (known: replace, add)");
            }

            float fade = Number(root, "fade", 0f);
            // The fade may take at most half the clip: with duration 1.2, a fade of 0.6 passes and
            // 0.7 fails. NaN fails the first test, and a missing fade counts as 0.
            if (!(fade >= 0f) || fade > duration / 2f)
            {
                errors.Add("\"fade\" must be between 0 and half the duration");
            }

            // Only a JSON true holds. False, a string or any other value means no hold, without an
            // error.
            bool hold = root.TryGetProperty("hold", out JsonElement holdElement) && holdElement.ValueKind == JsonValueKind.True;

            MoveKind move = MoveKind.None;
            if (root.TryGetProperty("move", out JsonElement moveElement) && moveElement.ValueKind != JsonValueKind.Null)
            {
                string name = moveElement.ValueKind == JsonValueKind.String ? moveElement.GetString()! : moveElement.ToString();
                // Enum.TryParse ignores case and also accepts digits such as "3", so a numeric
                // name is refused separately and None can never be picked. On failure, move is
                // reset to None so the later checks treat the clip as having no move.
                if (!Enum.TryParse(name, ignoreCase: true, out move) || move == MoveKind.None || int.TryParse(name, out _))
                {
                    errors.Add($"unknown move \"{name}\" (known: {string.Join(", ", Enum.GetValues<MoveKind>().Where(m => m != MoveKind.None).Select(m => Camel(m.ToString())))})");
                    move = MoveKind.None;
                }
            }

            var tracks = new Dictionary<Channel, Key[]>();
            if (root.TryGetProperty("tracks", out JsonElement tracksElement) && tracksElement.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty track in tracksElement.EnumerateObject())
                {
                    // A channel name must be the enum name with only its first letter lowered, for
                    // example spin. Spin or SPIN is reported as unknown.
                    if (ChannelOf(track.Name) is not { } channel)
                    {
                        errors.Add($"unknown channel \"{track.Name}\" (known: {string.Join(", ", Enum.GetValues<Channel>().Select(c => Camel(c.ToString())))})");
                        continue;
                    }
                    tracks[channel] = Keys(track.Name, channel, track.Value, errors);
                }
            }
            else
            {
                // A missing tracks field is an error as much as a wrong type.
                errors.Add("\"tracks\" must be an object of channels");
            }

            var events = new List<AnimEvent>();
            // Events are optional. number counts from 1 and is the position each event's error
            // quotes.
            if (root.TryGetProperty("events", out JsonElement eventsElement) && eventsElement.ValueKind == JsonValueKind.Array)
            {
                int number = 0;
                foreach (JsonElement e in eventsElement.EnumerateArray())
                {
                    number++;
                    Event(e, number, move, soundHas, events, errors);
                }
            }

            if (move != MoveKind.None)
            {
                // A move with no entry in MoveMechanic skips this count. Repeats never expand
                // mechanics, so each mechanic event as written counts once.
                if (MoveMechanic.TryGetValue(move, out string? needed))
                {
                    int found = events.Count(e => e.Kind == EventKind.Mechanic && e.Name == needed);
                    if (found != 1)
                    {
                        errors.Add($"move \"{Camel(move.ToString())}\" needs mechanic \"{needed}\" exactly once (found {found})");
                    }
                }
                if (move == MoveKind.Leap)
                {
                    // Only the first takeoff and the first slam are compared, and only when both
                    // exist. A missing slam is already reported by the count above.
                    float? takeoff = events.FirstOrDefault(e => e.Kind == EventKind.Mechanic && e.Name == "takeoff")?.T;
                    float? slam = events.FirstOrDefault(e => e.Kind == EventKind.Mechanic && e.Name == "slam")?.T;
                    if (takeoff is { } up && slam is { } down && up >= down)
                    {
                        errors.Add("move \"leap\": \"takeoff\" must come before \"slam\"");
                    }
                }
                if (move == MoveKind.Whirlwind && !tracks.ContainsKey(Channel.Spin))
                {
                    errors.Add("move \"whirlwind\" needs a \"spin\" track (strikes happen once per full turn)");
                }
            }

            // Any error added while reading this text, including those from Keys and Event, drops
            // the whole clip.
            if (errors.Count > before)
            {
                return null;
            }
            return new AnimationClip
            {
                Id = clipId,
                Duration = duration,
                Blend = blend,
                Fade = fade,
                Hold = hold,
                Move = move,
                Tracks = tracks,
                // Stable by time, so events at one moment keep the order they were written in.
                Events = events.OrderBy(e => e.T).ToArray(),
            };
        }
    }

    /// <summary>The keys of one track, checked for order, ease and the channel's limits.</summary>
    static Key[] Keys(string name, Channel channel, JsonElement track, List<string> errors)
    {
        var keys = new List<Key>();
        // A track that is not an array is reported once and gives no keys.
        if (track.ValueKind != JsonValueKind.Array)
        {
            errors.Add($"channel \"{name}\" must be a list of keys");
            return [];
        }
        int number = 0;
        float previous = 0f;
        foreach (JsonElement k in track.EnumerateArray())
        {
            number++;
            // A key that is not an object, or that lacks t or v, reads as NaN and fails both tests
            // below.
            float t = Number(k, "t", float.NaN);
            float v = Number(k, "v", float.NaN);
            // Equal times pass, so two keys may share a t. previous moves only on a good key: for
            // times 0, 0.5, 1.4, 0.6 the third is refused and the fourth still passes against 0.5.
            if (!(t >= 0f && t <= 1f) || t < previous)
            {
                errors.Add($"channel \"{name}\" key {number}: \"t\" must be within 0..1 and not before the previous key");
            }
            else
            {
                previous = t;
            }
            if (!float.IsFinite(v))
            {
                errors.Add($"channel \"{name}\" key {number}: \"v\" must be a number");
            }
            else if (channel == Channel.Pitch && MathF.Abs(v) > 0.15f)
            {
                errors.Add($"channel \"{name}\" key {number}: \"v\" must be within -0.15..0.15 (past that the shoulders detach)");
            }
            else if (channel == Channel.Weapon && MathF.Abs(v) > 1.57f)
            {
                errors.Add($"channel \"{name}\" key {number}: \"v\" must be within -1.57..1.57 (the blade's angle above the ground)");
            }
            // A key without an ease is linear. A bad ease is reported but the key is still added,
            // since Parse drops the clip anyway.
            Ease ease = Ease.Linear;
            if (k.ValueKind == JsonValueKind.Object && k.TryGetProperty("ease", out JsonElement easeElement) && easeElement.ValueKind != JsonValueKind.Null)
            {
                string easeName = easeElement.ValueKind == JsonValueKind.String ? easeElement.GetString()! : easeElement.ToString();
                if (EaseOf(easeName) is { } known)
                {
                    ease = known;
                }
                else
                {
                    errors.Add($"channel \"{name}\" key {number}: unknown ease \"{easeName}\" (known: {string.Join(", ", Enum.GetValues<Ease>().Select(e => Camel(e.ToString())))})");
                }
            }
            keys.Add(new Key(t, v, ease));
        }
        return keys.ToArray();
    }

    /// <summary>
    /// One event, checked; a repeating one (with "until" and "every") is written out as its
    /// instants, both ends included.
    /// </summary>
    static void Event(JsonElement e, int number, MoveKind move, Func<string, bool>? soundHas, List<AnimEvent> events, List<string> errors)
    {
        if (e.ValueKind != JsonValueKind.Object)
        {
            errors.Add($"event {number}: must be an object");
            return;
        }
        // A missing or non-numeric t ends this event's checks at once, as do a non-object and an
        // unknown kind, and the event is then not added.
        float t = Number(e, "t", float.NaN);
        if (!(t >= 0f && t <= 1f))
        {
            errors.Add($"event {number}: \"t\" must be within 0..1");
            return;
        }
        string kindName = Text(e, "kind") ?? "";
        if (KindOf(kindName) is not { } kind)
        {
            errors.Add($"event {number}: unknown kind \"{kindName}\" (known: {string.Join(", ", Enum.GetValues<EventKind>().Select(k => Camel(k.ToString())))})");
            return;
        }
        string name = Text(e, "name") ?? "";
        // until and every are read only when they are numbers. Any other value is treated as
        // absent, without an error.
        float? until = e.TryGetProperty("until", out JsonElement untilElement) && untilElement.ValueKind == JsonValueKind.Number
            ? untilElement.GetSingle()
            : null;
        float? every = e.TryGetProperty("every", out JsonElement everyElement) && everyElement.ValueKind == JsonValueKind.Number
            ? everyElement.GetSingle()
            : null;

        // The event is built once with the fields every kind shares, then extended per kind with
        // with-copies. The colour step and the repeat below work on the result.
        var made = new AnimEvent { T = t, Kind = kind, Name = name, Until = until };
        switch (kind)
        {
            case EventKind.Sound:
                // Voice names skip the bank because they are chosen per creature. With no
                // soundHas, no name is checked.
                if (soundHas != null && !IsVoice(name) && !soundHas(name))
                {
                    errors.Add($"event {number}: sound \"{name}\" is not in content/sfx");
                }
                made = made with { Volume = Number(e, "volume", 1f) };
                break;
            case EventKind.Mechanic:
                // These checks exclude each other: once a missing move is reported, the window
                // rule is not looked at.
                if (move == MoveKind.None)
                {
                    errors.Add($"event {number}: mechanic \"{name}\" needs \"move\" to be set; this file has none");
                }
                else if (Windows.Contains(name) && until is null)
                {
                    errors.Add($"event {number}: mechanic \"{name}\" is a window and needs \"until\"");
                }
                else if (!Windows.Contains(name) && until is not null)
                {
                    errors.Add($"event {number}: mechanic \"{name}\" is a moment and must not have \"until\"");
                }
                break;
            case EventKind.Puff:
            {
                // The size defaults to 0.045, inside the allowed range. A non-number reads as NaN
                // and fails the range test too.
                float size = Number(e, "size", 0.045f);
                if (!(size >= 0.02f && size <= 0.3f))
                {
                    errors.Add($"event {number}: puff \"size\" must be within 0.02..0.3");
                }
                PuffAnchor at = PuffAnchor.Feet;
                if (Text(e, "at") is { } where)
                {
                    switch (where)
                    {
                        case "feet": at = PuffAnchor.Feet; break;
                        case "chest": at = PuffAnchor.Chest; break;
                        case "target": at = PuffAnchor.Target; break;
                        case "ring": at = PuffAnchor.Ring; break;
                        default: errors.Add($"event {number}: puff \"at\" must be feet, chest, target or ring"); break;
                    }
                }
                // The count is truncated, so 8.9 gives 8. The other puff values are taken as
                // written.
                made = made with
                {
                    Count = (int)Number(e, "count", 8f),
                    Spread = Number(e, "spread", 3f),
                    Gravity = Number(e, "gravity", 0.5f),
                    Size = size,
                    At = at,
                };
                break;
            }
            case EventKind.Decal:
                made = made with { Radius = Number(e, "radius", 1f), Life = Number(e, "life", 4f) };
                break;
            case EventKind.Text:
                // With no text field, the event's name is shown instead.
                made = made with { Text = Text(e, "text") ?? name };
                break;
        }
        // The colour applies to any kind of event. "ground" sets a flag rather than a value, and
        // anything ColourOf cannot read is reported.
        if (e.TryGetProperty("colour", out JsonElement colour) && colour.ValueKind != JsonValueKind.Null)
        {
            if (colour.ValueKind == JsonValueKind.String && colour.GetString() == "ground")
            {
                made = made with { GroundColour = true };
            }
            else if (ColourOf(colour) is { } rgb)
            {
                made = made with { Colour = rgb };
            }
            else
            {
                errors.Add($"event {number}: \"colour\" must be \"ground\", \"#rrggbb\" or [r, g, b]");
            }
        }

        // A repeat is spelled out as instants; a mechanic's "until" closes its window instead.
        if (kind != EventKind.Mechanic && until is { } end && every is { } step)
        {
            // until may equal t, which gives a single instant.
            if (!(step > 0f) || end < t || end > 1f)
            {
                errors.Add($"event {number}: a repeat needs \"every\" above 0 and \"until\" within \"t\"..1");
                return;
            }
            // The small tolerance keeps float rounding from losing the last step. For t 0.2, until
            // 0.5 and every 0.1, the quotient 0.3 / 0.1 may land just under 3; the 1e-3 lifts it
            // so count is 3 and the instants are 0.2, 0.3, 0.4 and 0.5.
            int count = (int)MathF.Floor((end - t) / step + 1e-3f);
            for (int i = 0; i <= count; i++)
            {
                // Each copy drops Until, and Min keeps a step that would overshoot the end on
                // until.
                events.Add(made with { T = MathF.Min(end, t + i * step), Until = null });
            }
            return;
        }
        // A mechanic keeps its until as the end of its window. Other kinds with until but no every
        // also keep until as written.
        events.Add(made);
    }

    static float Number(JsonElement owner, string name, float fallback)
    {
        // An absent field gives the fallback, but a present non-number gives NaN, which range
        // tests written as !(in range) catch. A non-object owner also gives the fallback.
        if (owner.ValueKind == JsonValueKind.Object && owner.TryGetProperty(name, out JsonElement value))
        {
            return value.ValueKind == JsonValueKind.Number ? value.GetSingle() : float.NaN;
        }
        return fallback;
    }

    /// <summary>
    /// Only called on objects here. A non-string value reads as null, which callers treat like a
    /// missing field.
    /// </summary>
    static string? Text(JsonElement owner, string name) =>
        owner.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    static Vector3? ColourOf(JsonElement colour)
    {
        if (colour.ValueKind == JsonValueKind.Array && colour.GetArrayLength() == 3
            && colour.EnumerateArray().All(c => c.ValueKind == JsonValueKind.Number))
        {
            // Three numbers are used as they stand, with no scaling.
            float[] c = colour.EnumerateArray().Select(x => x.GetSingle()).ToArray();
            return new Vector3(c[0], c[1], c[2]);
        }
        if (colour.ValueKind == JsonValueKind.String && colour.GetString() is { Length: 7 } hex && hex[0] == '#'
            && int.TryParse(hex.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int packed))
        {
            // The hex form needs # and exactly six digits: #ff8000 packs to 0xFF8000 and gives (1,
            // 0.502, 0).
            return new Vector3((packed >> 16 & 0xFF) / 255f, (packed >> 8 & 0xFF) / 255f, (packed & 0xFF) / 255f);
        }
        return null;
    }

    static Channel? ChannelOf(string name)
    {
        // A plain scan over the enum that compares camel-cased names, so the match is exact and
        // ordinal.
        foreach (Channel c in Enum.GetValues<Channel>())
        {
            if (Camel(c.ToString()) == name) return c;
        }
        return null;
    }

    static Ease? EaseOf(string name)
    {
        foreach (Ease e in Enum.GetValues<Ease>())
        {
            if (Camel(e.ToString()) == name) return e;
        }
        return null;
    }

    static EventKind? KindOf(string name)
    {
        foreach (EventKind k in Enum.GetValues<EventKind>())
        {
            if (Camel(k.ToString()) == name) return k;
        }
        return null;
    }

    /// <summary>
    /// Lowers only the first character, so BoulderHeave becomes boulderHeave. It is given only enum
    /// names, which are never empty.
    /// </summary>
    static string Camel(string name) => char.ToLowerInvariant(name[0]) + name[1..];
}
