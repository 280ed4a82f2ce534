/*
 * Loads the update notes kept in a content folder and turns their JSON text into UpdateNote
 * objects. In only finds and reads the file and hands the text to Parse, so an absent file or a
 * read error gives an empty list. Parse keeps entries in file order and fills each note through
 * three helpers: Text, Number and Texts. These helpers turn a missing or wrongly typed field into
 * an empty string, zero or an empty list instead of throwing. A gift is built by GiftOf and passed
 * through QuestReward.Clamped before it is stored.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Belnozo.Core;

/// <summary>
/// Reads update-notes.json: a list of notes, newest first. A note with no version is left out,
/// a version written twice keeps its first note, a gift is clamped the way the quest bench
/// clamps one, and a file that is missing, broken or not a list gives no notes.
/// </summary>
public static class UpdateNotes
{
    public const string FileName = "update-notes.json";

    /// <summary>The notes in the content folder.</summary>
    public static List<UpdateNote> In(string contentRoot)
    {
        string path = Path.Combine(contentRoot, FileName);
        try
        {
            // The existence check keeps a missing file from raising an error; a file that vanishes
            // or fails mid-read still lands in the IOException branch.
            return File.Exists(path) ? Parse(File.ReadAllText(path)) : new List<UpdateNote>();
        }
        catch (IOException ex)
        {
            Console.WriteLine($"Update notes: {path} could not be read ({ex.Message}).");
            return new List<UpdateNote>();
        }
    }

    /// <summary>The notes in one file's text.</summary>
    public static List<UpdateNote> Parse(string json)
    {
        var notes = new List<UpdateNote>();
        JsonNode? root;
        try
        {
            // A document that is just the literal null parses to a null root, which then fails the
            // array test below and gives no notes.
            root = JsonNode.Parse(json, documentOptions: new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });
        }
        catch (JsonException)
        {
            return notes;
        }
        if (root is not JsonArray list)
        {
            return notes;
        }
        // Versions are compared after trimming and case matters, so " 1.2" repeats "1.2", but "V1"
        // and "v1" are both kept.
        var versions = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonNode? entry in list)
        {
            if (entry is not JsonObject note)
            {
                continue;
            }
            // A version of only spaces trims to empty and the note is dropped.
            string version = Text(note, "version").Trim();
            if (version.Length == 0 || !versions.Add(version))
            {
                continue;
            }
            notes.Add(new UpdateNote
            {
                Version = version,
                Title = Text(note, "title"),
                Summary = Text(note, "summary"),
                Date = Text(note, "date"),
                Points = Texts(note["points"]),
                Sections = note["sections"] is JsonArray sections
                    ? sections.OfType<JsonObject>().Select(s => new UpdateNote.Section
                    {
                        Heading = Text(s, "heading"),
                        Points = Texts(s["points"]),
                    }).ToList()
                    : new List<UpdateNote.Section>(),
                Gift = note["gift"] is JsonObject gift ? GiftOf(gift) : null,
                GiftNote = Text(note, "giftNote"),
            });
        }
        return notes;
    }

    static QuestReward GiftOf(JsonObject gift)
    {
        var reward = new QuestReward
        {
            Coins = Number(gift, "coins"),
            Experience = Number(gift, "experience"),
        };
        if (gift["items"] is JsonArray items)
        {
            foreach (JsonObject item in items.OfType<JsonObject>())
            {
                reward.Items.Add(new QuestRewardItem
                {
                    ItemId = Text(item, "itemId"),
                    Count = item["count"] is null ? 1 : Number(item, "count"),
                });
            }
        }
        return reward.Clamped();
    }

    /// <summary>
    /// Only JSON strings count as text; a number such as 5 in a text field reads as "".
    /// </summary>
    static string Text(JsonObject owner, string name) =>
        owner[name] is JsonValue value && value.TryGetValue(out string? text) ? text : "";

    static int Number(JsonObject owner, string name)
    {
        if (owner[name] is not JsonValue value)
        {
            return 0;
        }
        // Whole numbers beyond int are pinned to its edge: 5000000000 becomes 2147483647.
        if (value.TryGetValue(out long whole))
        {
            return (int)Math.Clamp(whole, int.MinValue, int.MaxValue);
        }
        // A fractional value is clamped, then cast, which truncates toward zero: 2.9 gives 2 and
        // -2.9 gives -2.
        return value.TryGetValue(out double real) && double.IsFinite(real)
            ? (int)Math.Clamp(real, int.MinValue, int.MaxValue)
            : 0;
    }

    /// <summary>
    /// Entries that are not strings are skipped, so ["a", 3, "b"] gives ["a", "b"].
    /// </summary>
    static List<string> Texts(JsonNode? node) =>
        node is JsonArray list
            ? list.OfType<JsonValue>().Select(v => v.TryGetValue(out string? s) ? s : null).OfType<string>().ToList()
            : new List<string>();
}
