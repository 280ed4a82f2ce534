using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace Belnozo.Core;

/// <summary>The rules the official library checks every file a player pushes against.</summary>
public static class OfficialRules
{
    public const string DefaultUrl = "https://play.example";
    public const string ApiPrefix = "/api/library/";
    public const long MaxFileBytes = 64L * 1024 * 1024;
    /// <summary>
    /// MaxSaveBytes is not enforced by any check in this class.
    /// </summary>
    public const long MaxSaveBytes = 24L * 1024 * 1024;
    public const int MaxPathLength = 240;

    /// <summary>The two top level folders a computer fills in for itself. <c>graphics.json</c> and
    /// <c>audio.json</c> are <c>SettingsFiles</c>.</summary>
    public static readonly string[] HomeFolders = { "saves", "reports" };

    public static readonly string[] SettingsFiles = { "graphics.json", "audio.json" };

    public static readonly string[] Extensions =
    {
        ".json", ".jsonl", ".wav", ".mp3", ".ogg", ".png", ".md", ".txt", ".seeded", ".gitkeep",
    };

    private static readonly char[] Forbidden = { '\\', ':', '*', '?', '"', '<', '>', '|' };

    /// <summary>Forward slashes, and no stray separator at either end.</summary>
    public static string Normalize(string path) => path.Replace('\\', '/').Trim().Trim('/');

    /// <summary>The first rule a file breaks, or null when it is a file the library will take.</summary>
    public static string PathProblem(string path)
    {
        if (path.Length == 0) return "NO FILE NAMED";
        if (path.Length > MaxPathLength) return $"THE NAME IS LONGER THAN {MaxPathLength} CHARACTERS";

        // Backslashes are refused rather than normalized here, so callers pass a path through
        // Normalize first.
        if (path.IndexOfAny(Forbidden) >= 0 || path.Any(char.IsControl))
            return "THE NAME HAS A CHARACTER A FILE CANNOT HAVE";

        if (path.StartsWith('/') || path.EndsWith('/')) return "THE NAME STARTS OR ENDS WITH A SLASH";

        var folders = path.Split('/');
        foreach (var folder in folders)
        {
            // An empty part comes from a doubled slash such as "a//b.json"; with "." and ".." it
            // would let a name step outside the content folder.
            if (folder.Length == 0 || folder is "." or "..") return "THE NAME LEADS OUT OF THE CONTENT FOLDER";
            if (folder.Length > 120) return "ONE PART OF THE NAME IS LONGER THAN 120 CHARACTERS";

            // Windows strips a trailing space or dot from a name, so a file named "x.json " and one named
            // "x.json" are the same file on that computer and two different files everywhere else.
            if (folder.EndsWith(' ') || folder.EndsWith('.')) return "A PART OF THE NAME ENDS WITH A SPACE OR A DOT";
        }

        // The home folders belong to each computer, so a file inside one is rejected.
        if (folders.Length > 1 && HomeFolders.Contains(folders[0], StringComparer.OrdinalIgnoreCase))
            return folders[0].ToUpperInvariant() + " BELONGS TO A COMPUTER, NOT THE GAME";

        // A Forge backup is an old design, and giving it a new name does not make it not a backup.
        if (folders.Take(folders.Length - 1).Any(p => p.Contains("-backup-", StringComparison.OrdinalIgnoreCase)))
            return "A FORGE BACKUP IS NOT THE GAME";

        // Path.GetExtension returns the text from the last dot, so "pack.tar.json" counts as
        // ".json", and a name like ".gitkeep" is its own extension.
        var extension = Path.GetExtension(folders[^1]);
        if (!Extensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
            return "A " + (extension.Length > 0 ? extension.ToUpperInvariant() : "FILE WITH NO EXTENSION")
                + " IS NOT A GAME ASSET";

        return null;
    }

    /// <summary>True for a file a pack can be made of. Settings files are left out.</summary>
    public static bool Tracked(string path)
        => PathProblem(path) is null && !SettingsFiles.Contains(path, StringComparer.OrdinalIgnoreCase);

    public static string Sha(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    public static string Sha(Stream stream) => Convert.ToHexStringLower(SHA256.HashData(stream));
    /// <summary>
    /// Accepts only 64 lowercase hex digits, the form Sha produces, so an uppercase hash is
    /// rejected rather than matched.
    /// </summary>
    public static bool IsSha(string text) => text != null && text.Length == 64 && text.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>The first reason a file's contents are not a file the library keeps, or null. JSON files are
    /// parsed with trailing commas and comments allowed, to a depth of 256.</summary>
    public static string ContentProblem(string path, byte[] bytes)
    {
        // The shift turns bytes into whole megabytes for the message, so 64 MiB reads as "64 MB".
        if (bytes.Length > MaxFileBytes) return $"LARGER THAN {MaxFileBytes >> 20} MB";
        if (!path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return null;

        try
        {
            using var _ = JsonDocument.Parse(bytes,
                new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip, MaxDepth = 256 });
            return null;
        }
        catch (JsonException e)
        {
            // JsonException counts lines from zero, so one is added; a missing line number reports
            // as line 1.
            return $"NOT VALID JSON (LINE {(e.LineNumber ?? 0) + 1})";
        }
    }
}

/// <summary>What is said about the checkout against what is there.</summary>
public sealed record OfficialComparison(
    int Rev, int Same,
    List<string> Newer, List<string> OnlyThere, List<string> GoneThere,
    List<string> ChangedHere, List<string> OnlyHere, List<string> Both, List<string> Unknown,
    List<string> Waiting)
{
    /// <summary>
    /// Pullable counts paths the library can change locally; Differ counts local changes a pull
    /// would have to keep or overwrite.
    /// </summary>
    public int Pullable => Newer.Count + OnlyThere.Count + GoneThere.Count;
    public int Differ => ChangedHere.Count + OnlyHere.Count + Both.Count + Unknown.Count;
}

/// <summary>What a pull ended with: what it took, what it removed, the paths it kept, and the folder that
/// holds the backup.</summary>
public sealed record OfficialPullResult(OfficialAnswer Answer, int Rev, int Fetched, int Removed, List<string> Kept, string Backup);
