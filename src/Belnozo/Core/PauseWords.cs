using System.Collections.Generic;
using System.Text;
using Belnozo.Online;

namespace Belnozo.Core;

// `PauseWorld` is the WORLD THE PLAYER IS IN, not the menu's state: the same row reads differently
// depending on whether the player is online, fighting, in a scene, a world boss fight, a group
// quest, a group or a dungeon.
public readonly record struct PauseWorld
{
    public bool Online { get; init; }
    public bool Fight { get; init; }
    public bool Scene { get; init; }
    public WorldBossRole Boss { get; init; }
    public GqRole Party { get; init; }
    public bool InGroup { get; init; }
    public bool InDungeon { get; init; }
}

/// <summary>
/// Every text is upper case, so a width in cells equals a count of characters.
/// </summary>
public static class PauseWords
{
    // ROWS of the pause menu.
    public const string SocialRow = "SOCIAL";
    public const string LeaveRow = "LEAVE SERVER";
    public const string QuitRow = "QUIT TO DESKTOP";

    // THE QUESTIONS and their answers.
    public const string LeaveTitle = "LEAVE THE SERVER?";
    public const string LeaveConfirm = "LEAVE";
    public const string QuitTitle = "QUIT?";
    public const string QuitConfirm = "QUIT TO DESKTOP";
    public const string Cancel = "CANCEL";

    // Width of a line, in cells.
    public const int LineCells = 62;

    public const string FightLine = "THE FIGHT IS ON. YOU COME BACK WHERE YOU STOOD BEFORE IT BEGAN, WITH WHAT YOU CARRIED THEN.";

    // ONE PARAGRAPH EACH.
    public static IReadOnlyList<string> Leave(PauseWorld w)
    {
        List<string> words =
        [
            "YOU GO BACK TO THE MAIN MENU. THE SERVER KEEPS YOUR CHARACTER, AS IT DOES WHEN YOU QUIT."
        ];
        AddWhatTheLeaveDoes(words, w);
        return words;
    }

    public static IReadOnlyList<string> Quit(PauseWorld w)
    {
        List<string> words = [];
        // Online, the server keeps the character, so the offline save warnings do not apply.
        if (w.Online)
        {
            words.Add("THE SERVER KEEPS YOUR CHARACTER.");
            AddWhatTheLeaveDoes(words, w);
            return words;
        }
        if (w.InDungeon)
            words.Add("A GAME IS NOT SAVED INSIDE A DUNGEON. YOU COME BACK AT ITS DOOR, AS YOU WERE WHEN YOU WENT IN.");
        else if (w.Boss != WorldBossRole.None)
            words.Add("A GAME IS NOT SAVED IN A WORLD BOSS FIGHT. YOU COME BACK FROM YOUR LAST AUTOSAVE.");
        else
            words.Add("YOUR GAME IS SAVED FOR YOU AS YOU QUIT.");
        // The fight line is dropped where the dungeon or world boss warning already says where the
        // player comes back.
        if (w.Fight && w.Boss == WorldBossRole.None && !w.InDungeon)
            words.Add(FightLine);
        return words;
    }

    private static void AddWhatTheLeaveDoes(List<string> words, PauseWorld w)
    {
        // Only one of the boss, fight or scene warnings is shown, in that order of precedence,
        // since each says where the player returns.
        if (w.Boss == WorldBossRole.Captain)
            words.Add("THE WORLD BOSS FIGHT ENDS FOR EVERYONE IN IT. YOU COME BACK WHERE YOU STOOD BEFORE IT, WITH WHAT YOU CARRIED THEN.");
        else if (w.Boss == WorldBossRole.Ally)
            words.Add("THE WORLD BOSS FIGHT IS OVER FOR YOU. YOU COME BACK WHERE YOU STOOD BEFORE IT, WITH WHAT YOU CARRIED THEN.");
        else if (w.Fight)
            words.Add(FightLine);
        else if (w.Scene)
            words.Add("A SCENE OF THE STORY IS ON. YOU COME BACK WHERE IT BEGAN.");

        // Group quest, dungeon and group warnings are independent of the one above and may all be
        // added.
        if (w.Party == GqRole.Host)
            words.Add("YOU HOST A GROUP QUEST: IT ENDS FOR EVERYONE IN IT.");
        else if (w.Party == GqRole.Member)
            words.Add("YOU LEAVE THE GROUP QUEST YOU ARE HELPING WITH.");

        if (w.InDungeon)
            words.Add("YOU ARE IN A DUNGEON. YOU COME BACK AT ITS DOOR.");
        if (w.InGroup)
            words.Add("YOU ALSO LEAVE YOUR GROUP.");
    }

    // Breaks a paragraph on spaces into lines of at most `cells` characters.
    public static List<string> Wrap(string paragraph, int cells = LineCells)
    {
        List<string> lines = [];
        StringBuilder line = new();
        // Runs of spaces yield no empty words, so an empty or all-space paragraph gives no lines.
        foreach (string passed in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // A WORD LONGER THAN A LINE cannot be left on one; it goes out in pieces.
            string word = passed;
            // A word longer than the line is cut into full-width pieces; the remainder, now at
            // most `cells` long, then joins the line like any other word. With cells = 62, a
            // 150-character word gives two 62-character lines and an 26-character tail.
            while (word.Length > cells)
            {
                // Flush the partial line first so the pieces keep their place after the words
                // before them.
                if (line.Length > 0)
                {
                    lines.Add(line.ToString());
                    line.Clear();
                }
                lines.Add(word[..cells]);
                word = word[cells..];
            }
            // The 1 counts the joining space; a line may end exactly at `cells` characters but
            // never past it.
            if (line.Length > 0 && line.Length + 1 + word.Length > cells)
            {
                lines.Add(line.ToString());
                line.Clear();
            }
            if (line.Length > 0)
                line.Append(' ');
            line.Append(word);
        }
        if (line.Length > 0)
            lines.Add(line.ToString());
        return lines;
    }
}
