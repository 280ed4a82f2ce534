using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Belnozo.World.Homesteads;

/// <summary>
/// Lands new structures in a homestead's <c>layout.json</c> without rewriting the rest of the file, so
/// every comment and every hand-written line survives. This parses only to find where the top-level
/// array sits, then inserts or drops text at the byte level. The inserted elements are rendered by
/// <see cref="JsonSerializer"/> and indented to match the sibling lines, so a spliced structure reads
/// like one written by hand.
/// </summary>
public static class LayoutSplice
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>Renders one element as indented camel-case JSON, ready for <see cref="Append"/>.</summary>
    public static string Element<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>
    /// Appends the rendered <paramref name="elements"/> to the end of the top-level array named
    /// <paramref name="key"/>, keeping the file's line endings and the indentation of its siblings.
    /// </summary>
    public static byte[] Append(byte[] file, string key, IReadOnlyList<string> elements)
    {
        if (elements.Count == 0)
            return file;

        var reader = new Utf8JsonReader(file, new JsonReaderOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip,
        });

        bool sawKey = false;
        bool inArray = false;
        int arrayOpenEnd = -1;
        int arrayClose = -1;
        int lastObjectStart = -1;
        int lastObjectEnd = -1;
        int keyStart = -1;

        while (reader.Read())
        {
            if (!inArray)
            {
                // Depth 1 means a property of the root object, so a same-named key in a nested
                // object never matches.
                if (reader.TokenType == JsonTokenType.PropertyName && reader.CurrentDepth == 1 && reader.ValueTextEquals(key))
                {
                    sawKey = true;
                    keyStart = (int)reader.TokenStartIndex;
                }
                else if (sawKey && reader.TokenType == JsonTokenType.StartArray && reader.CurrentDepth == 1)
                {
                    // BytesConsumed here is the offset just past the opening bracket.
                    arrayOpenEnd = (int)reader.BytesConsumed;
                    inArray = true;
                    sawKey = false;
                }
                else if (sawKey && reader.TokenType != JsonTokenType.PropertyName)
                {
                    sawKey = false;
                }
            }
            else
            {
                // Every depth-2 element counts as a sibling, whether object, array or scalar, so
                // existing elements are never taken for an empty array.
                if (reader.CurrentDepth == 2 && reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray or JsonTokenType.String or JsonTokenType.Number or JsonTokenType.True or JsonTokenType.False or JsonTokenType.Null)
                    lastObjectStart = (int)reader.TokenStartIndex;
                if (reader.CurrentDepth == 2 && reader.TokenType is JsonTokenType.EndObject or JsonTokenType.EndArray or JsonTokenType.String or JsonTokenType.Number or JsonTokenType.True or JsonTokenType.False or JsonTokenType.Null)
                    lastObjectEnd = (int)reader.BytesConsumed;
                if (reader.TokenType == JsonTokenType.EndArray && reader.CurrentDepth == 1)
                {
                    // TokenStartIndex is the offset of the closing bracket itself, so the text
                    // before it stays intact.
                    arrayClose = (int)reader.TokenStartIndex;
                    break;
                }
            }
        }

        // A key that is present but not followed by an array also ends up here.
        if (arrayClose < 0)
            throw new InvalidDataException("the file has no top-level array '" + key + "'");

        // The whole file is scanned once: any CRLF anywhere makes every inserted line use CRLF,
        // otherwise LF.
        string newline = Encoding.UTF8.GetString(file).Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        bool hasSiblings = lastObjectStart >= 0;
        // An empty array has no sibling to copy, so elements go two spaces deeper than the key's
        // own line.
        string elementIndent = hasSiblings ? IndentBefore(file, lastObjectStart) : IndentBefore(file, keyStart) + "  ";
        string closeIndent = hasSiblings ? IndentBefore(file, arrayClose) : IndentBefore(file, keyStart);

        var text = new StringBuilder();
        for (int i = 0; i < elements.Count; i++)
        {
            if (i > 0)
                text.Append(',');
            // Each rendered line gets a leading newline plus the sibling indent, so a multi-line
            // element keeps its own inner nesting relative to that indent.
            foreach (string line in elements[i].Replace("\r\n", "\n").Split('\n', StringSplitOptions.None))
                text.Append('\n').Append(elementIndent).Append(line);
        }

        // Lines are joined with LF first and converted once here, so a CRLF inside an element is
        // not doubled.
        byte[] inserted = Encoding.UTF8.GetBytes(text.ToString().Replace("\n", newline));

        using var output = new MemoryStream(file.Length + inserted.Length + 16);
        if (hasSiblings)
        {
            // Splicing right after the end of the last sibling keeps any comment or trailing
            // comma that follows it in place, behind the new elements.
            output.Write(file, 0, lastObjectEnd);
            output.WriteByte((byte)',');
            output.Write(inserted, 0, inserted.Length);
            output.Write(file, lastObjectEnd, file.Length - lastObjectEnd);
        }
        else
        {
            output.Write(file, 0, arrayOpenEnd);
            output.Write(inserted, 0, inserted.Length);
            // The closing bracket moves to its own line at the key's indent; anything between the
            // brackets of the empty array, such as a comment, is dropped.
            output.Write(Encoding.UTF8.GetBytes(newline + closeIndent));
            output.Write(file, arrayClose, file.Length - arrayClose);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Drops everything between the brackets of the top-level array named <paramref name="key"/>.
    /// Returns the file unchanged when the array is missing or already empty.
    /// </summary>
    public static byte[] Clear(byte[] file, string key)
    {
        var reader = new Utf8JsonReader(file, new JsonReaderOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip,
        });

        bool sawKey = false;
        int arrayOpenEnd = -1;

        while (reader.Read())
        {
            if (arrayOpenEnd < 0)
            {
                if (reader.TokenType == JsonTokenType.PropertyName && reader.CurrentDepth == 1 && reader.ValueTextEquals(key))
                    sawKey = true;
                else if (sawKey && reader.TokenType == JsonTokenType.StartArray && reader.CurrentDepth == 1)
                    arrayOpenEnd = (int)reader.BytesConsumed;
                else if (sawKey && reader.TokenType != JsonTokenType.PropertyName)
                    sawKey = false;
            }
            else if (reader.TokenType == JsonTokenType.EndArray && reader.CurrentDepth == 1)
            {
                int arrayClose = (int)reader.TokenStartIndex;
                // Equal offsets mean the brackets touch, for example "[]"; "[ ]" still counts as
                // content and is dropped.
                if (arrayClose == arrayOpenEnd)
                    return file;

                // Comments between the brackets are removed along with the elements.
                byte[] result = new byte[file.Length - (arrayClose - arrayOpenEnd)];
                Buffer.BlockCopy(file, 0, result, 0, arrayOpenEnd);
                Buffer.BlockCopy(file, arrayClose, result, arrayOpenEnd, file.Length - arrayClose);
                return result;
            }
        }
        return file;
    }

    /// <summary>The run of spaces and tabs that starts the line at <paramref name="at"/>, or empty if other text precedes it.</summary>
    private static string IndentBefore(byte[] file, int at)
    {
        int start = at;
        while (start > 0 && (file[start - 1] == (byte)' ' || file[start - 1] == (byte)'\t'))
            start--;
        // An indent found at the start of the file also counts, as there is no earlier line.
        if (start != 0 && file[start - 1] != (byte)'\n')
            return "";
        return Encoding.UTF8.GetString(file, start, at - start);
    }
}

/// <summary>
/// The identity of a swapped structure: either a key someone wrote into the file, or the cells it was
/// painted over.
/// </summary>
/// <param name="Kind">The structure kind.</param>
/// <param name="Key">
/// The string the value is named by to its reader. Null for a painted identity, which is found by
/// where it stands.
/// </param>
/// <param name="Cells">The cells a painted identity covers. Null for a keyed identity.</param>
/// <param name="Reach">The reach the cells are taken under.</param>
/// <param name="Solid">Whether the structure is drawn as a solid.</param>
public sealed record SwapIdentity(string Kind, string Key, RunSet Cells, int Reach, bool Solid)
{
    /// <summary>Someone named this and wrote it into the file by hand: they ARE this structure now.</summary>
    public static SwapIdentity Keyed(string kind, string key, bool solid = false) =>
        new(kind, key, null!, 0, solid);

    /// <summary>
    /// Key is null, so a painted identity is matched by its cells and reach, not by name.
    /// </summary>
    public static SwapIdentity Painted(string kind, RunSet cells, int reach, bool solid = false) =>
        new(kind, null!, cells, reach, solid);
}
