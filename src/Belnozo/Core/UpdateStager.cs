using System.IO.Compression;
using System.Security.Cryptography;

namespace Belnozo.Core;

/// <summary>
/// Fetches an offered release and unpacks it beside the running one, in the install's update
/// folder: the download is checked against the manifest's size and sha256 before anything is
/// unpacked, and the unpacked release must say it is the release it was offered as. What it
/// leaves is <c>staging-N</c>, the folder <see cref="UpdateHandOver"/> starts the installer from.
/// </summary>
public static class UpdateStager
{
    /// <summary>How many times the download's size must fit on the drive: the archive, the
    /// unpacked release, and room to spare.</summary>
    private const int RoomFactor = 3;

    /// <summary>The install's update folder: staging, archives, the apply's journal, log and result.</summary>
    public static string FolderIn(string install) => Path.Combine(install, "update");

    private static string StagingOf(string install, int release) => Path.Combine(FolderIn(install), "staging-" + release);
    private static string ArchiveOf(string install, int release) => Path.Combine(FolderIn(install), "release-" + release + ".zip");

    /// <summary>
    /// Downloads, checks and unpacks the release; returns its staging folder. Reports the bytes
    /// received and each step as it begins. A failure the player can act on throws a worded
    /// <see cref="UpdateException"/>; a cancel throws <see cref="OperationCanceledException"/>.
    /// </summary>
    public static async Task<string> RunAsync(UpdateManifest manifest, string install, string contentRoot, HttpClient http,
        Action<long> received, Action<UpdateStep> onStep, CancellationToken cancel, Func<string, long>? freeSpace, UpdateRetry retry)
    {
        string folder = FolderIn(install);
        Directory.CreateDirectory(folder);
        // The release is assembled in the update folder and the content files are merged where the
        // game reads them, so both drives need the room.
        long room = Math.Min(FreeAt(folder, freeSpace), FreeAt(contentRoot, freeSpace));
        if (manifest.Size > 0 && room >= 0 && room < manifest.Size * RoomFactor)
            throw new UpdateException($"THE UPDATE NEEDS {manifest.Size * RoomFactor / 1_000_000} MB FREE AND THE DRIVE HAS {room / 1_000_000} MB. FREE SOME SPACE AND TRY AGAIN.");

        string archive = ArchiveOf(install, manifest.Release);
        string part = archive + ".part";
        onStep(UpdateStep.Downloading);
        using (var reply = await http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
        {
            if (!reply.IsSuccessStatusCode)
                throw new UpdateException($"THE DOWNLOAD COULD NOT BE HAD - THE SITE ANSWERED {(int)reply.StatusCode}.");
            await using var from = await reply.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
            await using var to = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = await from.ReadAsync(buffer, cancel).ConfigureAwait(false)) > 0)
            {
                await to.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
                total += read;
                received(total);
                // A download longer than promised is not the release the manifest names.
                if (manifest.Size > 0 && total > manifest.Size)
                    throw new UpdateException("THE DOWNLOAD WAS LONGER THAN THE UPDATE SITE SAID. TRY AGAIN.");
            }
        }

        onStep(UpdateStep.Verifying);
        string sha;
        await using (var check = File.OpenRead(part))
        {
            if (manifest.Size > 0 && check.Length != manifest.Size)
                throw new UpdateException("THE DOWNLOAD STOPPED SHORT. TRY AGAIN.");
            sha = Convert.ToHexStringLower(await SHA256.HashDataAsync(check, cancel).ConfigureAwait(false));
        }
        if (!string.Equals(sha, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            UpdateFiles.Delete(part, retry);
            throw new UpdateException("THE DOWNLOAD CAME DAMAGED (ITS CHECKSUM IS WRONG). TRY AGAIN.");
        }
        UpdateFiles.Move(part, archive, retry);

        onStep(UpdateStep.Unpacking);
        string staging = StagingOf(install, manifest.Release);
        UpdateFiles.Delete(staging, retry);
        cancel.ThrowIfCancellationRequested();
        try
        {
            // The extractor refuses an entry that would land outside the staging folder.
            ZipFile.ExtractToDirectory(archive, staging, overwriteFiles: true);
        }
        catch (InvalidDataException e)
        {
            throw new UpdateException("THE DOWNLOAD IS NOT AN ARCHIVE THAT OPENS (" + e.Message + ").");
        }
        Hoist(staging, retry);
        cancel.ThrowIfCancellationRequested();
        if (ReleaseRefusal(staging, manifest.Release) is { } refusal) throw new UpdateException(refusal);
        UpdateFiles.Delete(archive, retry);
        return staging;
    }

    /// <summary>Why a staged folder is not the release it was promised as, or null when it is.</summary>
    public static string? ReleaseRefusal(string staging, int promised)
    {
        int release = UpdateIdentity.Of(staging).Release;
        return release == promised
            ? null
            : release <= 0
                ? $"THE DOWNLOAD DOES NOT SAY WHICH RELEASE IT IS - IT WAS OFFERED AS RELEASE {promised}."
                : $"THE DOWNLOAD IS RELEASE {release}, NOT RELEASE {promised} AS IT WAS OFFERED.";
    }

    /// <summary>Removes what one release's attempt left in the update folder: its staging folder and its archive.</summary>
    public static void Clean(string install, int release, UpdateRetry retry)
    {
        foreach (string path in new[] { StagingOf(install, release), ArchiveOf(install, release), ArchiveOf(install, release) + ".part" })
        {
            try { UpdateFiles.Delete(path, retry); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Console.WriteLine($"update: could not clean {Path.GetFileName(path)} ({e.Message})");
            }
        }
    }

    /// <summary>An archive that holds one folder with the game in it is staged from that folder.</summary>
    private static void Hoist(string staging, UpdateRetry retry)
    {
        if (File.Exists(Path.Combine(staging, "Belnozo.exe")) || Directory.EnumerateFiles(staging).Any()) return;
        var folders = Directory.GetDirectories(staging);
        if (folders.Length != 1) return;
        string inner = folders[0], aside = staging + ".unpacked";
        UpdateFiles.Delete(aside, retry);
        UpdateFiles.Move(inner, aside, retry);
        UpdateFiles.Delete(staging, retry);
        UpdateFiles.Move(aside, staging, retry);
    }

    /// <summary>Free bytes on the drive of a folder; -1 when it cannot be told.</summary>
    private static long FreeAt(string folder, Func<string, long>? freeSpace)
    {
        if (freeSpace != null) return freeSpace(folder);
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!).AvailableFreeSpace; }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException) { return -1; }
    }
}
