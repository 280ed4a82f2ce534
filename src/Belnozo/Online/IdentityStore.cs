using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belnozo.Core;

namespace Belnozo.Online;

/// <summary>The outcome of reading the identity file: its state, the identity if there is one, and why.</summary>
public sealed record IdentityLoad(IdentityState State, OnlineIdentity Identity, string Detail, bool FromBackup = false)
{
    /// <summary>
    /// Missing carries no identity and an empty detail; it is the only state Load reports when
    /// neither the key file nor its backup exists.
    /// </summary>
    public static IdentityLoad Missing => new(IdentityState.Missing, null, "");
}

/// <summary>
/// Where the log-in key lives: a folder of its own under Saves, one file per server, each with a backup copy.
/// </summary>
public sealed partial class OnlineIdentityStore
{
    /// <summary>The folder, inside Saves, that holds the key files.</summary>
    public const string Folder = "online";
    public const string DefaultFileName = "identity.json";

    private readonly string _folder;
    private readonly string _fileName;

    /// <summary>
    /// One store per (folder, host).
    ///
    /// Each server has its own character, so each gets its own file.  The file for the official server keeps the
    /// default name; a different host gets its own file name from its own address.
    /// </summary>
    public OnlineIdentityStore(string folder = null, string host = null)
    {
        // A null folder is kept as null so FolderPath falls back to the Saves folder each time it
        // is read.
        _folder = folder;
        _fileName = FileNameFor(host);
    }

    /// <summary>
    /// The file name for a server: the default one for the official server or no host, otherwise the host in
    /// lower case with anything but letters, digits, '-' and '.' replaced by '_', cut to sixty characters.
    /// </summary>
    public static string FileNameFor(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return DefaultFileName;

        // Trailing slashes are trimmed first, so "Host.Example/" and "host.example" share one
        // file.
        string h = host.Trim().TrimEnd('/');
        if (h.Equals(ServerDirectory.Official.Host, StringComparison.OrdinalIgnoreCase))
            return DefaultFileName;

        var safe = new StringBuilder();
        foreach (char c in h.ToLowerInvariant())
            safe.Append(c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '.' ? c : '_');

        var name = safe.ToString();
        // Two hosts that agree in their first sixty safe characters, or differ only in replaced
        // characters, end up with the same file.
        if (name.Length > 60) name = name[..60];
        return "identity." + name + ".json";
    }
    public string FolderPath => _folder ?? Path.Combine(Paths.Saves, Folder);
    public string FilePath => Path.Combine(FolderPath, _fileName);
    public string BackupPath => FilePath + ".bak";

    /// <summary>What is on disk, and in what state.</summary>
    /// <remarks>
    /// A caller can tell apart: the file is absent, the file is damaged, or the backup copy is also damaged.
    /// </remarks>
    public IdentityLoad Load()
    {
        try
        {
            bool primaryExists = File.Exists(FilePath);
            bool backupExists = File.Exists(BackupPath);
            // Only when both files are absent is the state Missing; a lone damaged file reports
            // Unreadable instead.
            if (!primaryExists && !backupExists) return IdentityLoad.Missing;

            OnlineIdentity primary = null;
            OnlineIdentity copy = null;
            string primaryDetail = primaryExists ? Read(FilePath, out primary) : "THE FILE IS MISSING";
            // A readable primary wins outright; the backup is not read at all.
            if (primary != null) return new IdentityLoad(IdentityState.Ready, primary, "");

            string secondaryDetail = backupExists ? Read(BackupPath, out copy) : "THERE IS NO BACKUP";
            if (copy != null)
            {
                // Put the good copy back in place before reporting success.
                Save(copy, out string savedError);
                return new IdentityLoad(IdentityState.Ready, copy, "RESTORED FROM THE BACKUP COPY", FromBackup: true);
            }
            return new IdentityLoad(IdentityState.Unreadable, null,
                primaryExists ? primaryDetail : secondaryDetail);
        }
        catch (Exception ex)
        {
            // Any exception, including one from the restoring Save, ends as Unreadable rather than
            // escaping to the caller.
            return new IdentityLoad(IdentityState.Unreadable, null, ex.Message);
        }
    }

    private static string Text(JsonElement root, string name)
    {
        // A missing property or one of any other JSON kind reads as an empty string, never null.
        return root.TryGetProperty(name, out var node) && node.ValueKind == JsonValueKind.String
            ? node.GetString() ?? ""
            : "";
    }

    /// <summary>
    /// Between 20 and 200 characters long, and only characters that come out of a URL-safe base64 encoding.
    /// </summary>
    public static bool LooksLikeASecret(string secret)
    {
        // A null secret throws here; callers must pass a string.
        int n = secret.Length;
        // Padding '=' and the standard base64 '+' and '/' are all rejected, so only the URL-safe
        // alphabet without padding passes.
        return n >= 20 && n <= 200 && secret.All(c =>
            c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_');
    }

    public static string Serialize(OnlineIdentity identity) => JsonSerializer.Serialize(new Shape
    {
        Note = "THIS FILE IS YOUR ONLINE CHARACTER'S KEY. KEEP IT WITH YOUR SAVES AND NEVER SHARE IT: WHOEVER HAS IT IS YOU. THE GAME ASKS FOR NO PASSWORD. COPY IT TO PLAY FROM ANOTHER COMPUTER; DELETE IT ONLY TO START OVER.",
        Version = 1,
        Name = identity.Name,
        ServerId = identity.ServerId,
        ServerName = identity.ServerName,
        Host = identity.Host,
        UdpPort = identity.UdpPort,
        Secret = identity.Secret,
        Created = identity.CreatedUtc.ToUniversalTime().ToString("o"),
        Legacy = identity.Legacy,
    }, Json);

    /// <summary>
    /// Make the folder and prove it can be written, by writing and deleting a probe file.
    /// </summary>
    public bool CanWrite(out string error)
    {
        error = "";
        // A random suffix keeps two probes, from two running copies, from colliding.
        string probe = Path.Combine(FolderPath, ".write-test-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            Directory.CreateDirectory(FolderPath);
            File.WriteAllText(probe, "x");
            File.Delete(probe);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            // The probe may have been written before the failure, so it is removed here too,
            // ignoring any error.
            try { File.Delete(probe); } catch { }
            return false;
        }
    }

    /// <summary>
    /// Write the key, and its backup copy.
    ///
    /// Each file is written whole to a temporary name in the same folder first and only then moved over the old
    /// name; afterwards the key is read back to confirm it.
    /// </summary>
    public bool Save(OnlineIdentity identity, out string error)
    {
        error = "";
        try
        {
            string text = Serialize(identity);
            Directory.CreateDirectory(FolderPath);
            // The primary is written before the backup, so a failure between the two leaves the
            // new key in place and the old backup still readable.
            WriteWhole(FilePath, text);
            WriteWhole(BackupPath, text);

            // Confirm what was actually written: this is what the next launch will see.
            Read(FilePath, out var back);
            // Only the secret and the name are compared; other fields that fail to round-trip are
            // not detected.
            if (back == null || back.Secret != identity.Secret || back.Name != identity.Name)
            {
                error = "THE FILE DID NOT READ BACK";
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    // Called with the temporary file's path just before it is moved into place.
    internal static Action<string> BeforeSwap { get; set; }

    private static void WriteWhole(string path, string text)
    {
        // Unique within the directory, so a second copy of the game can never overwrite it mid-write.
        string temp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try
        {
            // CreateNew throws if the temporary name already exists instead of writing into
            // another writer's file.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                       4096, FileOptions.WriteThrough))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes to the disk before the swap, so the moved file is
                // never a half-written one.
                stream.Flush(true);
            }
            // This hook runs after the temporary file is complete and before the old file is
            // touched.
            BeforeSwap?.Invoke(temp);
            // File.Replace needs an existing destination, so a first save moves the file into
            // place instead.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        catch (Exception)
        {
            try { File.Delete(temp); } catch { }
            // The temporary file is removed and the original error rethrown, so Save reports it.
            throw;
        }
    }

    /// <summary>Keep whatever is being replaced, stamped, so a mistaken logout is not the end of a character.</summary>
    public void Archive(DateTime when)
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            // For example 2024-03-05 14:07:09 UTC gives
            // "identity.replaced-20240305-140709.json.old"; a second archive in the same second
            // overwrites the first.
            string stamp = when.ToUniversalTime().ToString("yyyyMMdd-HHmmss",
                System.Globalization.CultureInfo.InvariantCulture);
            string copy = Path.Combine(FolderPath,
                Path.GetFileNameWithoutExtension(_fileName) + ".replaced-" + stamp + ".json.old");
            File.Copy(FilePath, copy, overwrite: true);
        }
        catch (Exception) { /* best effort */ }
    }

    /// <summary>
    /// Camel case gives property names such as "udpPort" and "serverId" in the file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private sealed class Shape
    {
        public int Version { get; set; }
        public string Note { get; set; } = "";
        public string Name { get; set; } = "";
        public string ServerId { get; set; } = "";
        public string ServerName { get; set; } = "";
        public string Host { get; set; } = "";
        public int UdpPort { get; set; }
        public string Secret { get; set; } = "";
        public string Created { get; set; } = "";
        public bool Legacy { get; set; }
    }
}
