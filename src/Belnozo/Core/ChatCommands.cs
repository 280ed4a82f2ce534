using Belnozo.Online;

namespace Belnozo.Core;

// The typed slash-command language. It is kept apart from the chat box so that every rule about a line's
// shape is a pure function here, and the tests can drive them without making a window. A line is either
// something to say, or something to DO - switch channels, whisper to someone, block them, invite them.
// Only a line that starts with "/" is a command.

/// <summary>What one line typed into the box MEANS once it is through the parser.</summary>
internal enum ChatDo : byte { Send, Switch, Social, Block, Unblock, ListBlocked, Help, Usage, Nothing }

/// <summary>One parsed line. Every field is meaningful or empty for the Do named beside it - a whisper
/// switch fills Target, a chat line fills Channel/Text, a rejected command fills Message with the usage
/// it failed to give. Named, not a tuple: five strings and a Do are too many to tell apart by position.</summary>
internal readonly record struct ChatParse(ChatDo Do,
    ChatChannel Channel = ChatChannel.World,
    string      Target  = "",
    string      Text    = "",    // the words to send
    string      Message = "",    // what a refused command tells the player
    GroupCommandKind Social = default);

internal static class ChatCommands
{
    // What /HELP says.
    public static readonly string[] HelpLines =
    {
        "ENTER TO TYPE, ENTER TO SEND, ESC TO CLOSE",
        "/1 OR /WORLD - EVERYONE ONLINE",
        "/S - PLAYERS WITHIN 60 M",
        "/G - YOUR GROUP",
        "/W NAME MESSAGE - WHISPER ONE PLAYER",
        "/R MESSAGE - ANSWER THE LAST WHISPER",
        "/BLOCK NAME - HIDE THEIR LINES, REFUSE THEIR GROUP INVITES",
        "/UNBLOCK NAME - /BLOCKED - LIST THEM",
        "/INVITE NAME - ASK A PLAYER TO YOUR GROUP",
        "/LEAVEGROUP - /KICK NAME - /PROMOTE NAME",
        "/FRIEND NAME - /UNFRIEND NAME",
        "UP RECALLS YOUR LAST LINES",
    };

    /// <summary>Read what was typed. <paramref name="sticky"/> is the channel plain text goes to and
    /// <paramref name="stickyTarget"/> who a sticky whisper goes to; <paramref name="lastWhisperFrom"/> is who
    /// /R answers. Pure: NOTHING is read or written, so every rule is testable without a server.</summary>
    public static ChatParse Parse(string input, ChatChannel sticky, string stickyTarget,
                                  string lastWhisperFrom, string self)
    {
        // Surrounding spaces are dropped before anything is judged, so "  /s hi " is still a
        // command and a line of only spaces counts as empty.
        string line = input.Trim();
        if (line.Length == 0) return new ChatParse(ChatDo.Nothing);
        // A leading space does not hide a command, because of the Trim above; a "/" anywhere later
        // in the line is only text.
        if (line[0] != '/')
        {
            // Plain text to the channel you are already on. A sticky whisper with nobody to whisper is
            // refused HERE rather than sent.
            if (sticky == ChatChannel.Whisper && stickyTarget.Length == 0)
                return new ChatParse(ChatDo.Usage, ChatChannel.World, "", "", "WHISPER TO WHOM? /W NAME MESSAGE");
            return new ChatParse(ChatDo.Send, sticky,
                                 sticky == ChatChannel.Whisper ? stickyTarget : "", line);
        }

        // Only the first space splits the command from the rest, so "/w   bob hi" leaves rest "bob
        // hi" after the Trim. A command with no space at all, such as "/", is the whole line after
        // the slash, and "/" alone becomes an empty command that falls through to the
        // unknown-command usage.
        int split = line.IndexOf(' ');
        // Upper-casing with the invariant culture makes "/w", "/W" and "/Whisper" all match one
        // case label, whatever the machine's locale.
        string command = (split < 0 ? line[1..] : line[1..split]).ToUpperInvariant();
        string rest = split < 0 ? "" : line[(split + 1)..].Trim();

        switch (command)
        {
            // A bare channel command switches; with words after it, it switches and says them.
            case "SAY": case "S": return Channel(ChatChannel.Say, rest);
            case "ALL": case "WORLD": case "1": return Channel(ChatChannel.World, rest);
            case "GROUP": case "PARTY": case "G": case "P": return Channel(ChatChannel.Group, rest);

            // /W NAME MESSAGE switches to the whisper AND sends. Without a message it is a switch to
            // whispering that player.
            case "WHISPER": case "W":
            {
                if (rest.Length == 0) return Usage("USAGE: /W NAME MESSAGE");
                int space = rest.IndexOf(' ');
                // Only the first word is the name. With "/w bob" the name is "bob" and the text is
                // empty, so the line becomes a switch, not a send.
                string target = space < 0 ? rest : rest[..space];
                string text = space < 0 ? "" : rest[(space + 1)..].Trim();
                // The name is checked before the self test, so a malformed name always reports as
                // not a player name, even when it matches self.
                if (NetProtocol.NameProblem(target) is { } problem) return Usage($"{target} IS NOT A PLAYER NAME");
                // The comparison ignores case, so "/w kestrel" from KESTREL is refused.
                if (string.Equals(target, self, StringComparison.OrdinalIgnoreCase))
                    return Usage("YOU CANNOT WHISPER YOURSELF");
                return text.Length == 0
                    ? new ChatParse(ChatDo.Switch, ChatChannel.Whisper, target)
                    : new ChatParse(ChatDo.Send, ChatChannel.Whisper, target, text);
            }

            // /R whispers whoever whispered last; without words it switches to whispering them.
            case "REPLY": case "R":
                // /R has no stored sender until a whisper has arrived. Here an empty string counts
                // the same as null.
                if (string.IsNullOrEmpty(lastWhisperFrom)) return Usage("NOBODY HAS WHISPERED YOU YET");
                return rest.Length == 0
                    ? new ChatParse(ChatDo.Switch, ChatChannel.Whisper, lastWhisperFrom)
                    : new ChatParse(ChatDo.Send, ChatChannel.Whisper, lastWhisperFrom, rest);

            // Who to HIDE, and /unblock to take it back. The name is the first word after the command.
            case "BLOCK": case "UNBLOCK":
            {
                bool block = command == "BLOCK";
                // Splitting with RemoveEmptyEntries skips doubled spaces, and any words after the
                // first are dropped.
                string name = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
                if (name.Length == 0) return Usage($"USAGE: /{command} NAME");
                if (NetProtocol.NameProblem(name) is { } problem) return Usage($"{name} IS NOT A PLAYER NAME");
                // Only blocking yourself is refused. /UNBLOCK with your own name gets through to
                // whatever handles Unblock.
                if (block && string.Equals(name, self, System.StringComparison.OrdinalIgnoreCase))
                    return Usage("YOU CANNOT BLOCK YOURSELF");
                return new ChatParse(block ? ChatDo.Block : ChatDo.Unblock, ChatChannel.World, name);
            }

            // The group and friend commands that name one other player.
            case "PROMOTE": case "INVITE": case "FRIEND": case "KICK": case "UNFRIEND":
            {
                // Every command that reaches this default arm is UNFRIEND, because the case labels
                // above let only these five in.
                var kind = command switch
                {
                    "INVITE"   => GroupCommandKind.Invite,
                    "KICK"     => GroupCommandKind.Kick,
                    "PROMOTE" => GroupCommandKind.Promote, "FRIEND" => GroupCommandKind.FriendAdd,
                    _ => GroupCommandKind.FriendRemove,
                };
                string target = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
                if (target.Length == 0) return Usage($"USAGE: /{command} NAME");
                if (NetProtocol.NameProblem(target) is { } problem) return Usage($"{target} IS NOT A PLAYER NAME");
                if (string.Equals(target, self, StringComparison.OrdinalIgnoreCase))
                    return Usage("THAT IS YOU");
                // Social commands carry the player's name in Target. Channel stays World only as a
                // filler value.
                return new ChatParse(ChatDo.Social, ChatChannel.World, target, Social: kind);
            }

            case "LEAVEGROUP": case "LEAVEPARTY":
                return new ChatParse(ChatDo.Social, Social: GroupCommandKind.Leave);

            case "BLOCKED": case "IGNORED":
                return new ChatParse(ChatDo.ListBlocked);

            case "HELP": case "COMMANDS": case "?": return new ChatParse(ChatDo.Help);

            default:
                return Usage($"UNKNOWN COMMAND /{command} - TYPE /HELP");
        }
    }

    /// <summary>A bare channel command switches; with words it switches AND says them.</summary>
    static ChatParse Channel(ChatChannel channel, string text)
        => text.Length == 0 ? new ChatParse(ChatDo.Switch, channel)
                            : new ChatParse(ChatDo.Send, channel, "", text);

    /// <summary>
    /// The Usage result carries only Message. Channel, Target and Text keep their record defaults.
    /// </summary>
    static ChatParse Usage(string message) => new(ChatDo.Usage, Message: message);
}
