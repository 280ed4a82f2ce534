// A plain stand-in for the game's online server (the accounts service over HTTP and the world
// over LiteNetLib), which this repository does not hold. It serves this machine only: the account
// calls OnlineAccounts makes (status, register, login, bind, name, ticket) under /api/online/, and
// the UDP door OnlineSession knocks at with a ticket, where it welcomes the player into the world
// of the seed it was started with, hands over the character, the clock, the other players and
// their chat. Everything else a client sends is read and dropped. Accounts live in memory, and a
// password is kept only as a salted PBKDF2 hash.
//
//   dotnet run --project stubs/Belnozo.OnlineStandIn -- SEED
//
// BW_ONLINE_HOST (default 127.0.0.1, HTTP port 8095 unless it names one) and BW_ONLINE_UDP
// (default 24642) are read the way the game reads them.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Belnozo.Core;
using Belnozo.Online;

namespace Belnozo.OnlineStandIn;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out int seed))
        {
            Console.Error.WriteLine("usage: Belnozo.OnlineStandIn SEED");
            return 2;
        }
        string? named = Environment.GetEnvironmentVariable(OnlineAccounts.HostVariable);
        var door = new OnlineAccounts(string.IsNullOrWhiteSpace(named) ? IPAddress.Loopback.ToString() : named);
        if (!OnlineAccounts.IsLocal(OnlineAccounts.SplitHost(door.Host).Host))
        {
            Console.Error.WriteLine($"The stand-in serves this machine only, not {door.Host}.");
            return 2;
        }
        var accounts = new Accounts();
        var table = new Table(accounts, seed);
        if (!table.Start(door.UdpPort))
        {
            Console.Error.WriteLine($"UDP port {door.UdpPort} could not be opened.");
            return 1;
        }
        var listener = new HttpListener();
        listener.Prefixes.Add(door.BaseUrl);
        listener.Start();
        Console.WriteLine($"Online stand-in: seed {seed}, accounts at {door.BaseUrl}, world on UDP {door.UdpPort}.");
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                _ = Task.Run(() => accounts.Answer(context, table));
            }
        });
        table.Run();
        return 0;
    }
}

/// <summary>The accounts, their sign-in keys and the tickets handed out for the UDP door.</summary>
public sealed class Accounts
{
    public sealed class Account
    {
        public required string Name;
        public byte[] Salt = [];
        public byte[] Hash = [];
        public bool Joined;
        public SaveData? Kept;
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, Account> _byName = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Account> _keys = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (Account Account, DateTime Until)> _tickets = new(StringComparer.Ordinal);

    /// <summary>A ticket is good for one knock within this long.</summary>
    public static readonly TimeSpan TicketLife = TimeSpan.FromMinutes(2);

    /// <summary>Takes a ticket this stand-in issued, once; null for any other.</summary>
    public Account? Redeem(string ticket)
    {
        lock (_gate)
        {
            if (!_tickets.Remove(ticket, out var held) || held.Until < DateTime.UtcNow) return null;
            return held.Account;
        }
    }

    public void Answer(HttpListenerContext context, Table table)
    {
        var request = context.Request;
        string call = request.Url!.AbsolutePath.TrimEnd('/');
        call = call[(call.LastIndexOf('/') + 1)..];
        (int status, object body) = (request.HttpMethod, call) switch
        {
            ("GET", "status") => (200, new { up = true, release = ReleaseInfo.Current.Release, protocol = NetProtocol.Version,
                players = table.Players, max = Table.Max, identity = 1 }),
            ("GET", "name") => NameCheck(request.QueryString["name"] ?? ""),
            ("POST", "register") => Register(Body(request)),
            ("POST", "login") => Login(Body(request)),
            ("POST", "bind") => Bind(Bearer(request), Body(request)),
            ("POST", "ticket") => Ticket(Bearer(request)),
            _ => (404, new { error = "NO SUCH CALL" }),
        };
        try
        {
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
        catch (Exception e) when (e is HttpListenerException or IOException) { }
    }

    private static string? Bearer(HttpListenerRequest request) =>
        request.Headers["Authorization"] is { } said && said.StartsWith("Bearer ", StringComparison.Ordinal) ? said[7..].Trim() : null;

    /// <summary>The posted name and password; a missing password is null, as for an identity.</summary>
    private static (string Name, string? Password) Body(HttpListenerRequest request)
    {
        try
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            using var doc = JsonDocument.Parse(reader.ReadToEnd());
            string name = doc.RootElement.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString()!.Trim() : "";
            string? password = doc.RootElement.TryGetProperty("password", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
            return (name, password);
        }
        catch (JsonException) { return ("", null); }
    }

    private (int, object) NameCheck(string name)
    {
        name = name.Trim();
        if (NetProtocol.NameProblem(name) is { } problem) return (200, new { available = false, reason = problem });
        lock (_gate)
            return _byName.ContainsKey(name)
                ? (200, new { available = false, reason = "THAT NAME IS TAKEN" })
                : (200, new { available = true, reason = "" });
    }

    /// <summary>With a password, an account and a sign-in token; with a name alone, an identity and its secret.</summary>
    private (int, object) Register((string Name, string? Password) asked)
    {
        if (NetProtocol.NameProblem(asked.Name) is { } problem) return (400, new { error = problem });
        if (asked.Password is { Length: 0 }) return (400, new { error = "TYPE A PASSWORD" });
        lock (_gate)
        {
            if (_byName.ContainsKey(asked.Name)) return (400, new { error = "THAT NAME IS TAKEN" });
            var account = new Account { Name = asked.Name };
            if (asked.Password is { } password)
            {
                account.Salt = RandomNumberGenerator.GetBytes(16);
                account.Hash = Hash(password, account.Salt);
            }
            _byName[account.Name] = account;
            Console.WriteLine($"Online stand-in: {account.Name} registered{(asked.Password is null ? " (an identity, no password)" : "")}.");
            return asked.Password is null
                ? (200, new { secret = NewKey(account), name = account.Name })
                : (200, new { token = NewKey(account), name = account.Name });
        }
    }

    private (int, object) Login((string Name, string? Password) asked)
    {
        Account? account = Check(asked);
        if (account is null) return (401, new { });
        lock (_gate) return (200, new { token = NewKey(account), name = account.Name });
    }

    /// <summary>A key in hand, or a name and its password, bound to an identity secret.</summary>
    private (int, object) Bind(string? bearer, (string Name, string? Password) asked)
    {
        Account? account;
        lock (_gate) account = bearer is not null ? _keys.GetValueOrDefault(bearer) : null;
        if (bearer is null) account = Check(asked);
        if (account is null) return (401, new { });
        lock (_gate) return (200, new { secret = NewKey(account), name = account.Name });
    }

    private (int, object) Ticket(string? bearer)
    {
        lock (_gate)
        {
            if (bearer is null || !_keys.TryGetValue(bearer, out var account))
                return (401, new { error = "THE SERVER DOES NOT KNOW THAT KEY" });
            string ticket = RandomNumberGenerator.GetHexString(32, true);
            _tickets[ticket] = (account, DateTime.UtcNow + TicketLife);
            return (200, new { ticket });
        }
    }

    /// <summary>The account whose password this is; null for a wrong one or an account without one.</summary>
    private Account? Check((string Name, string? Password) asked)
    {
        Account? account;
        lock (_gate) account = _byName.GetValueOrDefault(asked.Name);
        if (account is null || asked.Password is null || account.Hash.Length == 0) return null;
        return CryptographicOperations.FixedTimeEquals(Hash(asked.Password, account.Salt), account.Hash) ? account : null;
    }

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    private string NewKey(Account account)
    {
        string key = RandomNumberGenerator.GetHexString(48, true);
        _keys[key] = account;
        return key;
    }
}
