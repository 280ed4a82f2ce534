using System.Numerics;
using System.Text.Json;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// The running game's release - what <c>release.json</c> on this machine says, if
/// it says anything. The Status tab shows the label and the title bar shows the date.
/// </summary>
public sealed record ReleaseInfo(int Release, string Version, int Build, string Commit, string Date)
{
    /// <summary>The file a release ships; absent from a checkout and from Belnozo.Test.</summary>
    public const string FileName = "release.json";

    /// <summary>
    /// The empty record stands for "no release": Release 0 makes Official false, and every read or
    /// parse failure returns it rather than throwing.
    /// </summary>
    public static ReleaseInfo None { get; } = new(0, "", 0, "", "");
    /// <summary>
    /// Read once per process from the folder the game runs from; a release.json changed later is
    /// not seen until the next start.
    /// </summary>
    public static ReleaseInfo Current { get; } = Read(AppContext.BaseDirectory);

    /// <summary>True for an official release (1, 2, 3); a local test build is 0.</summary>
    public bool Official => Release > 0;

    /// <summary>What to show people: the version (kept short enough for the tab), else "RELEASE 5".</summary>
    public string Label => LabelOf(Release, Version);

    /// <summary>
    /// An empty version falls back to the release number, so a release with release 2 and no
    /// version reads "RELEASE 2".
    /// </summary>
    public static string LabelOf(int release, string version) =>
        version.Length > 0 ? version : "RELEASE " + release;

    public static ReleaseInfo Read(string folder)
    {
        // Any failure reading the file, such as a lock, denied access or an I/O error, yields
        // None, so a bad file can never keep the game from starting.
        try
        {
            var path = Path.Combine(folder, FileName);
            return File.Exists(path) ? Parse(File.ReadAllText(path)) : None;
        }
        catch (Exception)
        {
            return None;
        }
    }

    public static ReleaseInfo Parse(string json)
    {
        try
        {
            // A leading byte-order mark is stripped first, since a file saved with one would
            // otherwise fail to parse and fall back to None.
            using var document = JsonDocument.Parse(json.TrimStart('\uFEFF'));
            var root = document.RootElement;
            // An array or bare value at the root is not a release, so the result is None rather
            // than an exception.
            if (root.ValueKind != JsonValueKind.Object) return None;
            var release = Int(root, "release");
            if (release <= 0) return None; // 0 is a checkout, not a release
            // A release with a version names it after that version; without one, as RELEASE 2.
            return new ReleaseInfo(release, PlainLabel(Text(root, "version")),
                Math.Max(0, Int(root, "build")), Text(root, "commit"), Text(root, "date"));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // Only JSON and wrong-kind errors are caught here; Read catches anything else thrown
            // around it.
            return None;
        }
    }

    /// <summary>
    /// A label for the Status tab: just the version when there is one (so "v1.0.2"
    /// reads as what it is, an update you can have), else "RELEASE 2" - but only when
    /// the name fits, because by 1.0.45 "v1.0.45 (300 20026e7b086b)" was running off
    /// the right edge of the tab again and nobody could say what they were running.
    /// </summary>
    internal static string PlainLabel(string version)
    {
        // The label is shortened to LabelCap characters and trailing spaces are trimmed, so a
        // 30-character version keeps its first 24 with no dangling space.
        var plain = UpdateFiles.Plain(version);
        return plain.Length <= LabelCap ? plain : plain[..LabelCap].TrimEnd();
    }

    private const int LabelCap = 24;

    /// <summary>
    /// A missing key, a non-number, or a number outside the int range (such as 3000000000 or 1.5)
    /// all read as 0, which the callers treat as "no release".
    /// </summary>
    internal static int Int(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out var number) ? number : 0;

    /// <summary>
    /// A missing key or a non-string value reads as "", never null, so callers can test Length
    /// without checking for null.
    /// </summary>
    internal static string Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? "" : "";
}

/// <summary>
/// A test channel the header has enrolled this copy in: where its updates come from instead,
/// and the stamp that must hold. The decision lives ONLY in <c>release.json</c> - there is no
/// opt-in flag anywhere, so under this header an update of the game is always one of theirs.
/// </summary>
public sealed record TestChannel(ReleaseInfo Identity, string Manifest)
{
    public const string FileName = "test-channel.json";

    /// <summary>
    /// Null means not enrolled. Like ReleaseInfo.Current, it is read once at start-up.
    /// </summary>
    public static TestChannel? Current { get; } = Read(AppContext.BaseDirectory);

    public static TestChannel? Read(string folder)
    {
        try
        {
            var path = Path.Combine(folder, FileName);
            // A missing file means not enrolled; it is not an error.
            return File.Exists(path) ? Parse(File.ReadAllText(path)) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Null when the file is absent, malformed, names no stamp, or carries a manifest that
    /// is not https - in every one of those cases there is nothing to test and the copy must
    /// look on the ordinary channel.
    /// </summary>
    public static TestChannel? Parse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json.TrimStart('\uFEFF'));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // The stamp takes the place of the release number, so it goes through the same
            // 0-or-positive rule.
            var stamp = ReleaseInfo.Int(root, "stamp");
            var manifest = ReleaseInfo.Text(root, "manifest");
            // A stamp of 0 is a checkout - there is nothing to enrol this copy in.
            if (stamp <= 0) return null;
            // The address is a trust decision, the same one as the ordinary channel's: a test
            // build's code gets adopted, so where it came from must be named and must be https.
            if (!Uri.TryCreate(manifest, UriKind.Absolute, out var address)
                || address.Scheme != Uri.UriSchemeHttps)
                return null;
            // The stamp becomes the identity's Release, so comparisons and "RELEASE n" text use
            // the stamp, not release.json.
            return new TestChannel(new ReleaseInfo(stamp, ReleaseInfo.PlainLabel(ReleaseInfo.Text(root, "version")),
                Math.Max(0, ReleaseInfo.Int(root, "build")),
                ReleaseInfo.Text(root, "commit"), ReleaseInfo.Text(root, "date")), manifest);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return null;
        }
    }
}

/// <summary>
/// WHICH release to measure a candidate against. An enrolled copy measures against the test
/// header's stamp, everything else against <c>release.json</c>. One decision in one place.
/// </summary>
internal static class UpdateIdentity
{
    /// <summary>The running game's answer - taken once, the way the test file itself is.</summary>
    public static ReleaseInfo Current { get; } = TestChannel.Current?.Identity ?? ReleaseInfo.Current;

    /// <summary>
    /// The same precedence as Current, but read fresh from any folder: the test file wins, then
    /// release.json, then None.
    /// </summary>
    public static ReleaseInfo Of(string folder) => TestChannel.Read(folder)?.Identity ?? ReleaseInfo.Read(folder);
}

/// <summary>
/// The update screen's words and positions, pure - no device, and the part every risk in it
/// lives in: an updater modal that ever failed to open would soft-lock the whole game, so the
/// fallbacks are checked where nothing depends on the GPU.
/// </summary>
internal static class UpdateBanner
{
    /// <summary>
    /// Wanted is the panel height in pixels when the window has room; Feather is the height of the
    /// fade strip below the foot line.
    /// </summary>
    public const float Wanted = 100f, Feather = 8f, Clear = 8f;
    public const float BigWidth = 340f, BigHeight = 64f, OkWidth = 96f, OkHeight = 32f;
    private const float Gap = 24f;
    private const float HeadY = 14f, SubY = 55f, DimY = 76f, DimPitch = 12f;
    private const float BarY = 58f, BarHeight = 18f, BarDimY = 83f;
    private const float ReasonPitch = 15f;
    /// <summary>How far the headline and its single line drop once the check has finished and
    /// only the OK button is left.</summary>
    private const float UpdatedDrop = 8f;

    /// <summary>
    /// How tall the screen, and so the panel, is <i>on a window that size</i> - 100f where there
    /// is room, otherwise a quarter of the height. Pure, so the laws are checked against any
    /// window, not just the ones the game has been seen at.
    /// </summary>
    public static float HeightOn(int width, int height) => MathF.Min(Wanted, height * 0.25f);

    /// <summary>The feather over the base scene ends below the panel - on that same window,
    /// because a shorter window has a shorter panel.</summary>
    public static float BottomOn(int width, int height) => HeightOn(width, height) + Feather;

    /// <summary>
    /// Button x / y / w / h in panel space on a window of that size - the shape the Status tab's
    /// <c>Place</c> checks, because the foot of a short window is where the button once came
    /// apart. Small when one button stands alone.
    /// </summary>
    public static (float X, float Y, float W, float H) ButtonPlace(int width, int height, bool small)
    {
        var bh = small ? OkHeight : BigHeight;
        var bw = small ? OkWidth : BigWidth;
        var panel = HeightOn(width, height);
        // The button sits 56 px from the right edge and is centred in the panel, less its
        // one-pixel foot line. On 1280x720 with the big button: x = 1280-56-340 = 884, y =
        // (100-1-64)/2 = 17.5.
        return (width - 56f - bw, (panel - 1f - bh) * 0.5f, bw, bh);
    }

    // ----- Wording -----

    /// <summary>
    /// Whether the offered update carries the same label as the release already running.
    /// </summary>
    public static bool SameLabel(UpdateManifest offer, string currentLabel) => offer.Label == currentLabel;

    /// <summary>
    /// The line an offered update wears - what is out and what this copy carries. On a test
    /// channel it is just the two labels. Release numbers are kept out of it throughout.
    /// </summary>
    public static string Headline(UpdateManifest offer, string currentLabel, bool test = false) =>
        test ? $"{offer.Label} IS READY - YOU HAVE {currentLabel}"
            : SameLabel(offer, currentLabel)
                ? $"A NEWER RELEASE OF BELNOZO {offer.Label} IS OUT"
                : $"BELNOZO {offer.Label} IS OUT - YOU HAVE {currentLabel}";

    /// <summary>
    /// What comes with the update, one piece per line: the release pair (or, on a test channel,
    /// the date it was built), the size in megabytes, and that nothing of yours is lost.
    /// </summary>
    public static string[] DimParts(UpdateManifest offer, int myRelease, bool test = false)
        => [test ? "BUILT " + offer.Date : $"RELEASE {offer.Release} - YOURS IS RELEASE {myRelease}", $"{offer.Megabytes} MB",
            "YOUR SAVED WORLDS AND SETTINGS ARE KEPT", "THE GAME RESTARTS BY ITSELF"];

    /// <summary>Bytes as whole megabytes, so the bar's "X / Y MB" reads in the same unit the
    /// line before it is in.</summary>
    public static string DownloadLine(long received, long total) =>
        $"{(int)(received / 1m / 1e6m)} / {(int)Math.Round(total / 1e6)} MB";

    /// <summary>The headline of the current phase, spelled here so the draw and its checks
    /// read the same words. <paramref name="update"/> is read for the finished check's
    /// label and release.</summary>
    public static string HeadlineFor(UpdatePhase phase, GameUpdate update) => phase switch
    {
        UpdatePhase.Downloading => "DOWNLOADING UPDATE",
        UpdatePhase.Checking => "CHECKING THE DOWNLOAD...",
        UpdatePhase.Unpacking => "UNPACKING...",
        UpdatePhase.Restarting => "RESTARTING...",
        UpdatePhase.Failed => "THE UPDATE DID NOT FINISH",
        UpdatePhase.Updated => update.TestBuild ? "UPDATED TO " + update.CurrentLabel
            : $"UPDATED TO {update.CurrentLabel}  (RELEASE {update.Release})",
        _ => update.TestBuild ? "NEW TEST BUILD" : "UPDATE AVAILABLE"
    };

    // ----- Drawing -----

    public static void Draw(Widgets w, GameUpdate update, int width, int height)
    {
        var phase = update.Phase;
        var offer = update.Offer;
        var panel = HeightOn(width, height);
        var (tone, wash) = Tones(phase);

        DrawScrim(w, width, panel, tone, wash);

        const float x = 56f;
        var (bx, by, bw, bh) = ButtonPlace(width, height, phase == UpdatePhase.Updated);
        // The text column stops Gap pixels short of the button, so the words never run under it.
        var room = bx - Gap - x;
        var (headScale, head) = Widgets.Fit(HeadlineFor(phase, update), room, 5, 1);
        // A headline shrunk below scale 5 moves down 3.5 px per step, so it stays centred on the
        // same line.
        var headY = HeadY + (phase == UpdatePhase.Updated ? UpdatedDrop : 0f) + (5 - headScale) * 3.5f;
        w.Label(x, headY, headScale, head, tone);

        switch (phase)
        {
            // Without an offer there is nothing to describe, so only the headline is drawn.
            case UpdatePhase.Offered when offer is not null:
                Line(w, x, SubY, Headline(offer, update.CurrentLabel, update.TestBuild), room, Widgets.White);
                DimLines(w, x, DimY, DimParts(offer, update.Release, update.TestBuild), room);
                BigButton(w, bx, by, bw, bh, "UPDATE NOW", () => update.Accept(), Widgets.Good, true);
                break;

            case UpdatePhase.Downloading or UpdatePhase.Checking or UpdatePhase.Unpacking or UpdatePhase.Restarting
                when offer is not null:
                var bytes = phase == UpdatePhase.Downloading;
                if (phase == UpdatePhase.Downloading)
                    w.LabelRight(x + room, 28f, 2, DownloadLine(update.Received, offer.Size), Widgets.White);
                // A zero or unknown size gives an empty bar, never a division by zero. The phases
                // after the download show a full bar.
                var fill = bytes
                    ? (offer.Size > 0 ? (float)update.Received / offer.Size : 0f)
                    : 1f;
                w.Bar(x, BarY, room, BarHeight, fill, Widgets.Legend);
                // The line beneath the bar says what keeps happening: the bytes on the way,
                // the window on its way out - so nobody reads a longer restart as a hang -
                // and otherwise that nothing is being touched.
                var line = phase switch
                {
                    UpdatePhase.Downloading => "YOUR SAVED WORLDS AND SETTINGS ARE KEPT  -  THE GAME RESTARTS BY ITSELF WHEN IT IS DONE",
                    UpdatePhase.Restarting => "THE GAME CLOSES AND OPENS AGAIN BY ITSELF",
                    _ => "PLEASE WAIT - THIS TAKES A MOMENT"
                };
                var (lineScale, lineText) = Widgets.Fit(line, room, 1, 1);
                w.Label(x, BarDimY, lineScale, lineText, Widgets.Dim);
                // There is no CANCEL once restarting, because the window is already on its way
                // out.
                if (phase != UpdatePhase.Restarting)
                    BigButton(w, bx, by, bw, bh, "CANCEL", () => update.Cancel(), null, true);
                break;

            case UpdatePhase.Failed:
                // What went wrong, in plain words, before the reassurance, so a person who only
                // looks at the buttons still sees why.
                var wrapped = Wrap(update.Reason, room, 2, 2);
                for (var i = 0; i < wrapped.Count; i++)
                    w.Label(x, SubY + i * ReasonPitch, 2, wrapped[i], Widgets.White);
                w.Label(x, SubY + wrapped.Count * ReasonPitch + 4f, 1,
                    "YOUR GAME IS EXACTLY AS IT WAS. NOTHING WAS CHANGED.", Widgets.Dim);
                // "TRY AGAIN" rechecks, greyed while a recheck is flying.
                BigButton(w, bx, by, bw, bh, "TRY AGAIN", () => update.Accept(), Widgets.Good, !update.Rechecking);
                break;

            case UpdatePhase.Updated:
                // One line below the dropped headline, and the single OK button on its own.
                Line(w, x, SubY + UpdatedDrop, "YOUR SAVED WORLDS ARE ALL HERE.", room, Widgets.White);
                w.Button(bx, by, bw, bh, "OK", () => update.Accept(), Widgets.Good, true);
                break;
        }
    }

    private static (Vector4 Tone, Vector4? Wash) Tones(UpdatePhase phase) => phase switch
    {
        UpdatePhase.Failed => (Widgets.DangerText, Widgets.Fade(Widgets.Danger, 0.26f)),
        UpdatePhase.Updated => (Widgets.GoodText, Widgets.Fade(Widgets.Good, 0.26f)),
        _ => (Widgets.Legend, null)
    };

    /// <summary>The title scrim's recipe, to a panel's height and never past the foot - then
    /// the tone-bound foot line and the base scene's scrim through the feather.</summary>
    private static void DrawScrim(Widgets w, int width, float height, Vector4 tone, Vector4? wash)
    {
        // The last row of the panel is kept for the foot line, so a 100 px panel gets 99 scrim
        // rows at row 0 to 98 and the line at row 99.
        var rows = (int)MathF.Round(height) - 1;
        for (var dy = 0; dy < rows; dy++)
            w.Ui.Rect(0, dy, width, 1, MainMenu.ScrimColour(float.Lerp(0.9f, 0.62f, (dy + 0.5f) / rows)));
        if (wash is Vector4 over) w.Ui.Rect(0, 0, width, rows, over);
        w.Ui.Rect(0, rows, width, 1, Widgets.Fade(tone, 0.95f));
        const int fade = (int)Feather;
        for (var dy = 0; dy < fade; dy++)
        {
            var below = (dy + 0.5f) / fade;
            // The feather falls off with the square of the distance, from nearly 0.34 down to
            // nearly 0, so it blends into the base scene.
            w.Ui.Rect(0, rows + 1 + dy, width, 1, MainMenu.ScrimColour(0.34f * (1 - below) * (1 - below)));
        }
    }

    /// <summary>One line at scale 2 at the most, shrunk where the column is too narrow for
    /// its words.</summary>
    private static void Line(Widgets w, float x, float y, string text, float room, Vector4 colour)
    {
        var (scale, line) = Widgets.Fit(text, room, 2, 1);
        // A line shrunk below scale 2 moves down 3.5 px per step, so it keeps its baseline.
        w.Label(x, y + (2 - scale) * 3.5f, scale, line, colour);
    }

    /// <summary>The detail lines, packed ONLY as many as are needed so each fits the column -
    /// never past two.</summary>
    private static void DimLines(Widgets w, float x, float y, string[] parts, float room)
    {
        var lines = Pack(parts, room, 1, 2);
        for (var i = 0; i < lines.Count; i++)
        {
            var (scale, line) = Widgets.Fit(lines[i], room, 1, 1);
            w.Label(x, y + i * DimPitch, scale, line, Widgets.Dim);
        }
    }

    /// <summary>Joins the parts into as few lines as the width allows, keeping order - a part
    /// that fits nowhere still gets a line of its own (the shrink pass handles width).</summary>
    public static List<string> Pack(IReadOnlyList<string> parts, float width, int scale, int maxLines)
    {
        var lines = new List<string>();
        var current = "";
        foreach (var part in parts)
        {
            var candidate = current.Length == 0 ? part : current + "  -  " + part;
            // Once maxLines-1 lines are full, every remaining part joins the last line whatever
            // its width. The Fit call in DimLines shrinks that line instead.
            if (current.Length == 0 || BitmapFont.Measure(candidate, scale) <= width
                || lines.Count == maxLines - 1)
                current = candidate;
            else
            {
                lines.Add(current);
                current = part;
            }
        }
        // An empty parts list gives an empty list, not one blank line.
        if (current.Length > 0) lines.Add(current);
        return lines;
    }

    /// <summary>
    /// A button with a size of our own making, tinted; CANCEL passes null and keeps the theme.
    /// </summary>
    private static void BigButton(Widgets w, float x, float y, float bw, float bh, string label,
        Action action, Vector4? tint, bool enabled)
    {
        // The button is drawn without a label; the label goes on top, centred in it.
        w.Button(x, y, bw, bh, "", action, tint, enabled);
        var colour = enabled
            ? (tint == Widgets.Good ? Widgets.GoodText : Widgets.White)
            : Widgets.Fade(Widgets.Dim, 0.5f);
        // Scale 3 at most, fitted a little narrower than the button.
        var (scale, text) = Widgets.Fit(label, bw - DimPitch, 3, 1);
        // Glyphs are 7 px tall per unit of scale, so this centres the text vertically in the
        // button.
        w.LabelCentred(x + bw * 0.5f, y + (bh - scale * 7) * 0.5f, scale, text, colour);
    }

    /// <summary>Word wrap at 6 px per glyph per unit of scale, hard-splitting any word longer
    /// than a line; a longer message ends on a truncated "...".</summary>
    public static List<string> Wrap(string text, float width, int scale, int maxLines)
    {
        // At least one character per line, so a very narrow width can still never loop forever.
        var perLine = Math.Max(1, (int)(width / (6 * scale)));
        var lines = new List<string>();
        var line = "";
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var rest = word;
            while (rest.Length > perLine)
            {
                // A word longer than a line first flushes the line in progress, then goes out in
                // perLine-sized pieces. Its remainder then carries on like a normal word.
                if (line.Length > 0) { lines.Add(line); line = ""; }
                lines.Add(rest[..perLine]);
                rest = rest[perLine..];
            }
            if (line.Length == 0) line = rest;
            else if (line.Length + 1 + rest.Length <= perLine) line += " " + rest;
            else { lines.Add(line); line = rest; }
        }
        if (line.Length > 0) lines.Add(line);
        if (lines.Count > maxLines)
        {
            lines = lines.GetRange(0, maxLines);
            var last = lines[^1];
            // The last kept line is cut so that "..." still fits: with perLine 20, a 19-character
            // line keeps 17 characters plus the dots.
            lines[^1] = (last.Length + 3 <= perLine ? last : last[..Math.Max(0, perLine - 3)]).TrimEnd() + "...";
        }
        return lines;
    }
}
