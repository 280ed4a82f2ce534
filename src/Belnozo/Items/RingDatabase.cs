using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belnozo.Items;

/// <summary>
/// The ring table, <c>content/biomes/rings.json</c>: one file holding the whole
/// <see cref="RingBook"/>. A new database holds the shipped defaults until <see cref="Load"/>
/// reads the file; a missing or unreadable file leaves the defaults in place.
/// </summary>
public sealed class RingDatabase(string path)
{
    private readonly string _path = path;

    public RingBook Book { get; private set; } = RingBook.Default();

    public void Load()
    {
        var book = RingBook.Default();
        if (File.Exists(_path))
        {
            try
            {
                book = JsonSerializer.Deserialize<RingBook>(File.ReadAllText(_path), JsonOptions) ?? book;
            }
            catch (Exception error)
            {
                Console.WriteLine("Ring table '" + Path.GetFileName(_path) + "' failed to load: " + error.Message);
            }
        }
        book.Normalise();
        Book = book;
    }

    public void Save()
    {
        Book.Normalise();
        string? folder = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        File.WriteAllText(_path, JsonSerializer.Serialize(Book, JsonOptions));
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };
}
