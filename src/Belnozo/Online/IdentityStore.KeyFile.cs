using System.Text.Json;

namespace Belnozo.Online;

public sealed partial class OnlineIdentityStore
{
    /// <summary>
    /// Reads one key file. The identity comes back only when the file is whole: a JSON object with
    /// a name the game allows, a host, and a secret that looks like one. Otherwise it is null and
    /// the words say what is wrong with the file.
    /// </summary>
    private static string Read(string path, out OnlineIdentity? identity)
    {
        identity = null;
        string text;
        try { text = File.ReadAllText(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return "THE FILE COULD NOT BE READ: " + ex.Message; }
        if (text.Trim().Length == 0) return "THE FILE IS EMPTY";
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return "THE FILE DOES NOT HOLD A KEY";
            string name = Text(root, "name");
            if (name.Length == 0 || NetProtocol.NameProblem(name) != null) return "THE NAME IN THE FILE IS NOT A NAME";
            string host = Text(root, "host");
            if (host.Length == 0) return "THE FILE NAMES NO SERVER";
            string secret = Text(root, "secret");
            if (!LooksLikeASecret(secret)) return "THE KEY IN THE FILE IS NOT WHOLE";
            int port = root.TryGetProperty("udpPort", out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var n) ? n : 0;
            var created = DateTime.TryParse(Text(root, "created"), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var when)
                ? when : DateTime.UtcNow;
            bool legacy = root.TryGetProperty("legacy", out var l) && l.ValueKind == JsonValueKind.True;
            identity = new OnlineIdentity(name, Text(root, "serverId"), Text(root, "serverName"), host, port, secret, created, legacy);
            return "";
        }
        catch (JsonException ex)
        {
            return $"THE FILE IS NOT WHOLE (LINE {(ex.LineNumber ?? 0) + 1})";
        }
    }
}
