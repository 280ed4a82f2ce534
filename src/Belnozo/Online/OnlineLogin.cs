using System.Text.Json;
using Belnozo.Core;

namespace Belnozo.Online;

/// <summary>
/// One account, as far as the game needs to know about it.
/// </summary>
/// <param name="Token">A sign-in key.  Empty means "ask for the password".</param>
public sealed record RememberedLogin(string Host, string Name, string Token)
{
    /// <summary>
    /// Token must not be null; Load and LoadAny turn a missing token into an empty string.
    /// </summary>
    public bool HasToken => Token.Length > 0;
}

/// <summary>
/// Remembering who the player is between launches, so he is not asked for his password every time,
/// together with the list of names he has blocked.
/// </summary>
public sealed class OnlineLoginStore
{
    private string _pathOverride;

    public OnlineLoginStore(string path = null) => _pathOverride = path;

    /// <summary>The file the sign-in and the blocked names are kept in.</summary>
    public string FilePath => _pathOverride ?? Path.Combine(Paths.Saves, "online.json");

    private Shape ReadShape()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // Names are matched case-insensitively, so hand-edited files with "host" or "HOST"
                // still load.
                var shape = JsonSerializer.Deserialize<Shape>(File.ReadAllText(FilePath),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (shape != null)
                {
                    // A file with "blocked": null would otherwise leave the list null and break
                    // the callers that enumerate it.
                    shape.Blocked ??= new List<string>();
                    return shape;
                }
            }
        }
        catch (Exception) { }
        // A missing, unreadable or damaged file all give an empty shape, so the next write
        // replaces it.
        return new Shape();
    }

    private void WriteShape(Shape shape)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // This is a plain overwrite, not the temporary-file swap used for the key; failures
            // are swallowed.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(shape, Json));
        }
        catch (Exception) { }
    }

    /// <summary>The blocked names, upper-cased, without blanks or repeats.</summary>
    public List<string> LoadBlocked()
    {
        return ReadShape().Blocked
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim().ToUpperInvariant())
            .Distinct()
            .ToList();
    }

    /// <summary>Replace the blocked names, upper-cased, without blanks or repeats.</summary>
    public void SaveBlocked(IEnumerable<string> names)
    {
        var shape = ReadShape();
        // A null entry in names throws here, before anything is written.
        shape.Blocked = names
            .Select(n => n.Trim().ToUpperInvariant())
            .Where(n => n.Length > 0)
            .Distinct()
            .ToList();
        WriteShape(shape);
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// The remembered login for <paramref name="host" />, with an empty key if it was kept for another server;
    /// null if nothing is remembered.
    /// </summary>
    public RememberedLogin Load(string host)
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var shape = JsonSerializer.Deserialize<Shape>(File.ReadAllText(FilePath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (shape is null || string.IsNullOrWhiteSpace(shape.Name)) return null;

            // The host comparison is exact apart from case; no trimming is done, unlike in
            // LoadAny.
            bool same = string.Equals(shape.Host, host, StringComparison.OrdinalIgnoreCase);
            // The returned host is the one asked for, not the one stored.
            return new RememberedLogin(host, shape.Name, same ? shape.Token ?? "" : "");
        }
        catch (Exception) { return null; }
    }

    /// <summary>The account the game last signed in with, whatever server that was.</summary>
    public RememberedLogin LoadAny()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var shape = JsonSerializer.Deserialize<Shape>(File.ReadAllText(FilePath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (shape is null || string.IsNullOrWhiteSpace(shape.Name)) return null;

            return new RememberedLogin(
                string.IsNullOrWhiteSpace(shape.Host) ? ServerDirectory.Official.Host : shape.Host.Trim(),
                shape.Name.Trim(), shape.Token ?? "");
        }
        catch (Exception) { return null; }
    }

    /// <summary>Forget the sign-in entirely, keeping the blocked names.</summary>
    public void ForgetSignIn()
    {
        var shape = ReadShape();
        // Blocked is read first and written back unchanged, so only the sign-in is cleared.
        shape.Host = shape.Name = shape.Token = "";
        WriteShape(shape);
    }

    /// <summary>Store a login against its server.</summary>
    public void Save(RememberedLogin login)
    {
        // The file is read first so that saving a login keeps the blocked names.
        var shape = ReadShape();
        shape.Host = login.Host;
        shape.Name = login.Name;
        shape.Token = login.Token;
        WriteShape(shape);
    }

    /// <summary>The key for a server was refused: keep the name, lose the key.</summary>
    public void ForgetToken(string host)
    {
        var have = Load(host);
        // The name is kept only when a login is remembered; Load already blanked the key if it
        // belonged to another host, and saving now records this host.
        if (have is not null) Save(have with { Token = "" });
    }

    private sealed class Shape
    {
        public string Host { get; set; } = "";
        public string Name { get; set; } = "";
        public string Token { get; set; } = "";
        public List<string> Blocked { get; set; } = new List<string>();
    }
}
