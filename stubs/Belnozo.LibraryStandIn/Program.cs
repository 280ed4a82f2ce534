// Stand-in for the content library server that `Belnozo --library ...` (Core/OfficialCli.cs, through
// OfficialJournal and OfficialClient) keeps a content folder in step with at BW_LIBRARY_URL; no package
// serves it. It answers /api/library/ on 127.0.0.1 as Core/OfficialClient.Calls.cs asks, over a folder of its
// own: the files in FOLDER are the library's files, and FOLDER.library.json beside it keeps the revision,
// who saved each file at which revision from which machine, the keys handed out and the log of saves.
// It knows one person, the NAME and PASSWORD it was started with.
//   dotnet run --project stubs/Belnozo.LibraryStandIn -- FOLDER PORT NAME PASSWORD
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Belnozo.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

if (args.Length != 4 || !int.TryParse(args[1], out var port))
{
    Console.Error.WriteLine("usage: Belnozo.LibraryStandIn FOLDER PORT NAME PASSWORD");
    return 2;
}
var library = new Library(args[0], args[2], args[3]);
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
// A save carries all the outbox at once, base64: no cap on the body (the game enforces none either).
builder.WebHost.ConfigureKestrel(k => { k.Listen(IPAddress.Loopback, port); k.Limits.MaxRequestBodySize = null; });
var app = builder.Build();
// The async answers name their type, or the lambda would be taken as a RequestDelegate and its answer dropped.
var api = app.MapGroup(OfficialRules.ApiPrefix.TrimEnd('/'));
api.MapGet("ping", (HttpContext c) => library.Ping(Key(c)));
api.MapPost("sign-in", async Task<IResult> (HttpContext c) => library.SignIn(await Body<SignInAsk>(c)));
api.MapPost("sign-out", (HttpContext c) => library.SignOut(Key(c)));
api.MapGet("manifest", (HttpContext c) => library.Manifest(Key(c)));
api.MapGet("file", (HttpContext c) => library.File(Key(c), c.Request.Query["path"].ToString(), c.Request.Query["sha"].FirstOrDefault(), c.Response));
api.MapPost("save", async Task<IResult> (HttpContext c) => library.Save(Key(c), await Body<SaveAsk>(c)));
app.Start();
Console.WriteLine($"library {library.Folder} (revision {library.Rev}) at http://127.0.0.1:{port}{OfficialRules.ApiPrefix} for {args[2]}");
app.WaitForShutdown();
return 0;

static string? Key(HttpContext c)
{
    var said = c.Request.Headers.Authorization.ToString();
    return said.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? said[7..].Trim() : null;
}

static async Task<T> Body<T>(HttpContext c) => (await JsonSerializer.DeserializeAsync<T>(c.Request.Body, OfficialClient.Json))!;

/// <summary>What a sign-in sends.</summary>
sealed record SignInAsk(string Name, string Password, string Machine);

/// <summary>What a save sends: each file on its base, with its data or none (deleted).</summary>
sealed record SaveAsk(string? Note, bool Force, List<OfficialClient.SaveFile> Files);

/// <summary>One save in the log.</summary>
sealed record SaveLog(int Rev, string At, string By, string Machine, string Note, List<string> Paths);

/// <summary>What FOLDER.library.json keeps.</summary>
sealed class LibraryState
{
    public int Rev { get; set; }
    public Dictionary<string, OfficialFile> Files { get; set; } = new();
    /// <summary>Key handed out at sign-in, to the machine it was handed to.</summary>
    public Dictionary<string, string> Keys { get; set; } = new();
    public List<SaveLog> Log { get; set; } = new();
}

/// <summary>The library: its folder and its state, one ask at a time.</summary>
sealed class Library
{
    private readonly object _gate = new();
    private readonly string _name, _password, _statePath;
    private readonly LibraryState _state;

    public Library(string folder, string name, string password)
    {
        Folder = Path.GetFullPath(folder).TrimEnd('/', '\\');
        Directory.CreateDirectory(Folder);
        _name = name;
        _password = password;
        _statePath = Folder + ".library.json";
        _state = System.IO.File.Exists(_statePath)
            ? JsonSerializer.Deserialize<LibraryState>(System.IO.File.ReadAllText(_statePath), OfficialClient.Json)!
            : new LibraryState();
    }

    public string Folder { get; }

    public int Rev { get { lock (_gate) return _state.Rev; } }

    private static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    private static IResult Answer(object body, int status = 200) => Results.Json(body, OfficialClient.Json, statusCode: status);

    private static IResult Refuse(int status, string error) => Answer(new { error }, status);

    private static IResult Unknown(string? key) => Refuse(401, key is null ? "NOT SIGNED IN" : "THE LIBRARY DOES NOT KNOW THIS KEY - SIGN IN AGAIN");

    /// <summary>The machine a key was handed to, or null for no key or one the library does not know.</summary>
    private string? Machine(string? key) => key is not null && _state.Keys.TryGetValue(key, out var machine) ? machine : null;

    private string Local(string path) => Path.Combine(Folder, path.Replace('/', Path.DirectorySeparatorChar));

    private void Keep()
    {
        var tmp = _statePath + ".tmp";
        System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(_state, OfficialClient.Json));
        System.IO.File.Move(tmp, _statePath, true);
    }

    /// <summary>Every file in the folder the library would take, as it is now: a file saved through the
    /// library keeps who saved it at which revision; one put in the folder by other hands stands at 0.</summary>
    private Dictionary<string, OfficialFile> Look()
    {
        var files = new Dictionary<string, OfficialFile>();
        foreach (var full in Directory.EnumerateFiles(Folder, "*", SearchOption.AllDirectories))
        {
            var path = OfficialRules.Normalize(Path.GetRelativePath(Folder, full));
            if (OfficialRules.PathProblem(path) is not null) continue;
            var bytes = System.IO.File.ReadAllBytes(full);
            var sha = OfficialRules.Sha(bytes);
            files[path] = _state.Files.TryGetValue(path, out var kept) && kept.Sha == sha
                ? kept
                : new OfficialFile(path, sha, bytes.Length, 0,
                    System.IO.File.GetLastWriteTimeUtc(full).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture), "", "");
        }
        return files;
    }

    public IResult Ping(string? key)
    {
        lock (_gate)
        {
            if (key is not null && Machine(key) is null) return Unknown(key);
            return Answer(new { rev = _state.Rev });
        }
    }

    public IResult SignIn(SignInAsk ask)
    {
        if (!string.Equals(ask.Name, _name, StringComparison.OrdinalIgnoreCase) || ask.Password != _password)
        {
            Console.WriteLine($"sign-in refused for {ask.Name} on {ask.Machine}");
            return Refuse(401, "THAT NAME AND PASSWORD ARE NOT KNOWN TO THE LIBRARY");
        }
        var key = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        lock (_gate)
        {
            _state.Keys[key] = ask.Machine ?? "";
            Keep();
        }
        Console.WriteLine($"{_name} signed in on {ask.Machine}");
        return Answer(new { key, name = _name, id = OfficialRules.Sha(Encoding.UTF8.GetBytes(_name.ToLowerInvariant()))[..12] });
    }

    public IResult SignOut(string? key)
    {
        lock (_gate)
        {
            if (Machine(key) is not { } machine) return Unknown(key);
            _state.Keys.Remove(key!);
            Keep();
            Console.WriteLine($"{_name} signed out on {machine}");
            return Answer(new { });
        }
    }

    public IResult Manifest(string? key)
    {
        lock (_gate)
        {
            if (Machine(key) is null) return Unknown(key);
            return Answer(new { rev = _state.Rev, files = Look().Values.OrderBy(f => f.Path, StringComparer.Ordinal).ToList() });
        }
    }

    public IResult File(string? key, string path, string? sha, HttpResponse response)
    {
        lock (_gate)
        {
            if (Machine(key) is null) return Unknown(key);
            path = OfficialRules.Normalize(path);
            var full = Local(path);
            if (OfficialRules.PathProblem(path) is not null || !System.IO.File.Exists(full)) return Refuse(404, "THE LIBRARY HAS NO " + path);
            var bytes = System.IO.File.ReadAllBytes(full);
            var has = OfficialRules.Sha(bytes);
            if (sha is { Length: > 0 } && sha != has) return Refuse(404, "THE LIBRARY HOLDS ANOTHER COPY OF " + path + " NOW");
            response.Headers["X-BW-Sha256"] = has;
            return Results.Bytes(bytes, "application/octet-stream");
        }
    }

    /// <summary>Takes each file whose base is the library's copy (or that force takes over), and
    /// answers with the new revision, what it saved, what was already so, and the clashes.</summary>
    public IResult Save(string? key, SaveAsk ask)
    {
        lock (_gate)
        {
            if (Machine(key) is not { } machine) return Unknown(key);
            foreach (var file in ask.Files)
            {
                var path = OfficialRules.Normalize(file.Path);
                if ((OfficialRules.PathProblem(path) ?? (file.Data is null ? null : OfficialRules.ContentProblem(path, file.Data))) is { } problem)
                {
                    Console.WriteLine($"save refused: {path}: {problem}");
                    return Answer(new { error = path + ": " + problem, path }, 400);
                }
            }
            var now = Look();
            var rev = _state.Rev + 1;
            var at = Now();
            var saved = new List<OfficialFile>();
            var same = new List<string>();
            var conflicts = new List<OfficialClash>();
            var replaced = new List<OfficialClash>();
            var writes = new List<(OfficialFile File, byte[]? Data)>();
            foreach (var file in ask.Files)
            {
                var path = OfficialRules.Normalize(file.Path);
                var current = now.GetValueOrDefault(path);
                var sha = file.Data is null ? null : OfficialRules.Sha(file.Data);
                if (sha == current?.Sha)
                {
                    same.Add(path);
                    continue;
                }
                if ((file.Base ?? "") != (current?.Sha ?? ""))
                {
                    var clash = new OfficialClash(path, file.Base is { Length: > 0 } ? file.Base : null, current);
                    if (!ask.Force)
                    {
                        conflicts.Add(clash);
                        continue;
                    }
                    replaced.Add(clash);
                }
                var record = new OfficialFile(path, sha ?? "", file.Data?.Length ?? 0, rev, at, _name, machine);
                writes.Add((record, file.Data));
                saved.Add(record);
                if (file.Data is null) now.Remove(path);
                else now[path] = record;
            }
            if (writes.Count > 0)
            {
                foreach (var (record, data) in writes)
                {
                    var full = Local(record.Path);
                    if (data is null)
                    {
                        System.IO.File.Delete(full);
                        _state.Files.Remove(record.Path);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                    System.IO.File.WriteAllBytes(full + ".tmp", data);
                    System.IO.File.Move(full + ".tmp", full, true);
                    _state.Files[record.Path] = record;
                }
                _state.Rev = rev;
                _state.Log.Add(new SaveLog(rev, at, _name, machine, ask.Note ?? "", saved.Select(f => f.Path).ToList()));
                Keep();
            }
            Console.WriteLine($"save \"{ask.Note}\" from {machine}: revision {_state.Rev}, {saved.Count} saved, {same.Count} the same, {conflicts.Count} clash(es), {replaced.Count} replaced");
            return Answer(new { rev = _state.Rev, saved, same, conflicts, replaced });
        }
    }
}
