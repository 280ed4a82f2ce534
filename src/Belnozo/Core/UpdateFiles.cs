namespace Belnozo.Core;

// Filesystem helpers shared by the apply steps. Every write goes through Retry, so it is tried
// again for a moment before it is given up on.
internal static partial class UpdateFiles
{
    /// <summary>
    /// Runs a file operation, trying again after <see cref="UpdateRetry.DelayMs"/> while it fails
    /// because the file is held, up to <see cref="UpdateRetry.Tries"/> tries; the last failure is
    /// thrown.
    /// </summary>
    public static void Retry(Action work, UpdateRetry retry)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                work();
                return;
            }
            catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && attempt < Math.Max(1, retry.Tries))
            {
                Thread.Sleep(Math.Max(0, retry.DelayMs));
            }
        }
    }

    public static bool Exists(string path)
    {
        return File.Exists(path) || Directory.Exists(path);
    }

    /// <summary>
    /// Clears the read-only bit first, since File.Delete throws on a read-only file. A path that is
    /// neither file nor folder is left alone, so deleting twice succeeds.
    /// </summary>
    public static void Delete(string path, UpdateRetry retry)
    {
        Retry(() =>
        {
            if (File.Exists(path))
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
            else if (Directory.Exists(path))
            {
                // Clears read-only on every entry beneath, because the recursive delete fails on
                // any read-only file; an entry that cannot be changed is skipped and left for the
                // delete and its retries.
                foreach (string entry in Directory.EnumerateFileSystemEntries(path, "*", SearchOption.AllDirectories))
                {
                    try { File.SetAttributes(entry, File.GetAttributes(entry) & ~FileAttributes.ReadOnly); } catch { }
                }
                Directory.Delete(path, recursive: true);
            }
        }, retry);
    }

    /// <summary>Moves a file or folder, creating the destination's folder first.</summary>
    public static void Move(string from, string to, UpdateRetry retry)
    {
        // Runs once outside Retry; a failure here is not retried.
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        Retry(() =>
        {
            // A folder is checked first; anything else is moved as a file, so a missing source
            // throws from File.Move.
            if (Directory.Exists(from)) Directory.Move(from, to);
            else File.Move(from, to);
        }, retry);
    }

    public static void Copy(string from, string to, UpdateRetry retry)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        // Overwrite lets a retried or repeated copy replace a partial or older file.
        Retry(() => File.Copy(from, to, overwrite: true), retry);
    }

    // Flattens text to the bitmap font's character set. Letters are made capitals, backslashes
    // become slashes, tabs and line breaks become spaces, curly and double quotes become an
    // apostrophe and dashes a hyphen. Any other character the font cannot draw becomes a space;
    // runs of spaces are collapsed and leading and trailing spaces are dropped.
    public static string Plain(string text)
    {
        var o = new System.Text.StringBuilder(text.Length);
        bool space = false;
        foreach (char c in text)
        {
            // Any character the font maps to the same index as a space counts as undrawable and
            // becomes a space.
            char g = char.ToUpperInvariant(c);
            if (g == '\\') g = '/';
            else if (g is '\t' or '\n' or '\r') g = ' ';
            else if (g is '"' or '‘' or '’') g = '\'';
            else if (g is '–' or '—') g = '-';
            if (g != ' ' && Rendering.BitmapFont.IndexOf(g) == Rendering.BitmapFont.IndexOf(' ')) g = ' ';
            if (g == ' ')
            {
                // Skips a space at the very start or right after another, so "A  \tB" becomes "A
                // B".
                if (space || o.Length == 0) continue;
                space = true;
            }
            else space = false;
            o.Append(g);
        }
        // Only one trailing space can remain, since runs were already collapsed.
        return o.ToString().TrimEnd();
    }
}
