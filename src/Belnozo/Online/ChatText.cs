using System.Text;

namespace Belnozo.Online;

/// <summary>
/// Display text: the drawable alphabet's checks, and one place the save
/// layer's identity clean and the chat's send clean can meet.
/// </summary>
public static class ChatText
{
    /// <summary>True when c, upper-cased, is in the display alphabet.</summary>
    public static bool Typable(char c) => ChatRules.Alphabet.Contains(char.ToUpperInvariant(c));

    /// <summary>
    /// Text kept to max characters of single-spaced visible text: control and
    /// white-space characters read as one space, runs of spaces collapse,
    /// and format, non-spacing and enclosing marks are swallowed so they
    /// neither read blank nor eat the field's width.
    /// </summary>
    public static string Tidy(string? text, int max)
    {
        // Null and empty both give "", so callers never receive null.
        if (string.IsNullOrEmpty(text)) return "";
        // The builder is sized to the smaller of the input and the cap, because the output never
        // exceeds either.
        StringBuilder sb = new(System.Math.Min(text.Length, max));
        // Starting as if a space came before drops any leading spaces.
        bool lastSpace = true;
        foreach (char raw in text)
        {
            // Format (Cf) / enclosing / nonspacing marks carry no glyph of their
            // own and are swallowed, so a zero-width joiner, a variation selector
            // or a soft hyphen neither reads blank nor eats the field's width.
            System.Globalization.UnicodeCategory cat =
                System.Globalization.CharUnicodeInfo.GetUnicodeCategory(raw);
            if (cat is System.Globalization.UnicodeCategory.NonSpacingMark
                or System.Globalization.UnicodeCategory.EnclosingMark
                or System.Globalization.UnicodeCategory.Format)
                continue;
            // Tabs, newlines and other control characters all become a plain space before the run
            // collapse.
            char c = char.IsControl(raw) || char.IsWhiteSpace(raw) ? ' ' : raw;
            if (c == ' ')
            {
                if (lastSpace) continue;   // collapse the run to one space
                lastSpace = true;
            }
            else lastSpace = false;
            sb.Append(c);
            // The loop stops once max characters are kept; the TrimEnd after it can only make the
            // result shorter.
            if (sb.Length >= max) break;
        }
        // A trailing space left by the collapse is removed, so the result never ends in a space.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// True when every character is in the display alphabet as it stands:
    /// the text is not upper-cased first, so a lower-case letter is not drawable.
    /// </summary>
    public static bool Drawable(string text)
    {
        // The check is case-sensitive, unlike Typable, which upper-cases each character first.
        foreach (char c in text)
            if (!ChatRules.Alphabet.Contains(c)) return false;
        return true;
    }
}
