/*
 * Runs two chat checks through Check and returns how many failed. The first reads typed lines
 * through ParseChat and matches the returned action, channel, target and text by property pattern.
 * The second feeds heard lines into a ChatBox through HearHello, passing a ChatScope by ref so
 * every call works on the same box.
 */
using Belnozo.Online;

namespace Belnozo.Core;

public static partial class OnlineUiSelfTest
{
    // THE CHAT: what a typed line asks for, and what the box shows of the lines it hears.
    private static int RunChat()
    {
        int failures = 0;

        failures += Check("chat lines: plain words go to the channel you are on, /W NAME WORDS whispers them, /R answers the last whisperer, and a whisper to yourself, an /R with nobody to answer and a line of spaces send nothing", () =>
        {
            // The surrounding spaces are trimmed away, and plain words go to the channel passed
            // in, here Say.
            var plain = ParseChat("  good morning  ", ChatChannel.Say);
            if (plain is not { Do: ChatDo.Send, Channel: ChatChannel.Say, Text: "good morning" })
                return Say($"    plain words on SAY read as {plain}");
            // A lower-case /w is accepted. The first word after it becomes the target and the rest
            // becomes the text.
            var whisper = ParseChat("/w BRAM meet at the well");
            if (whisper is not { Do: ChatDo.Send, Channel: ChatChannel.Whisper, Target: "BRAM", Text: "meet at the well" })
                return Say($"    a whisper read as {whisper}");
            // A whisper to yourself, with the name written here in lower case, must come back as
            // Usage rather than being sent.
            if (ParseChat("/w wren hello").Do != ChatDo.Usage) return Say("    a whisper to yourself was not refused");
            if (ParseChat("/r").Do != ChatDo.Usage) return Say("    /R with nobody to answer was not refused");
            // Once a whisperer is known, /r with no words switches the box to whispering that
            // player rather than sending anything.
            var reply = ParseChat("/r", last: "BRAM");
            if (reply is not { Do: ChatDo.Switch, Channel: ChatChannel.Whisper, Target: "BRAM" })
                return Say($"    /R after BRAM's whisper read as {reply}");
            return ParseChat("     ").Do == ChatDo.Nothing || Say("    a line of spaces was not nothing");
        });

        failures += Check("chat box: a line heard is shown, a blocked player's line is not - but your own always is - and a whisper heard is the one /R answers", () =>
        {
            // The box's own name and net id; HearHello is given each sender's name and id, so the
            // check can test a line from the box's own player.
            var scope = new ChatScope { box = new ChatBox { Self = "WREN", SelfNetId = 1 } };
            HearHello(ChatChannel.World, "BRAM", 2, ref scope);
            if (scope.box.Count != 1) return Say($"    one line heard, {scope.box.Count} shown");
            // The blocks are added in lower case while heard names are in upper case, so the
            // second line is hidden only if block matching ignores case. The box's own name is
            // blocked too, to show that your own lines are shown anyway.
            scope.box.Blocks.Add("bram");
            scope.box.Blocks.Add("wren");
            HearHello(ChatChannel.Say, "BRAM", 2, ref scope);
            if (scope.box.Count != 1) return Say("    a blocked player's line was shown");
            HearHello(ChatChannel.World, "WREN", 1, ref scope);
            if (scope.box.Count != 2) return Say("    your own line was hidden by the block list");
            // A heard whisper must be shown and must become LastWhisperFrom, the player a later /r
            // answers.
            HearHello(ChatChannel.Whisper, "KESTREL", 3, ref scope);
            return scope.box.LastWhisperFrom == "KESTREL" && scope.box.Count == 3
                   || Say($"    a whisper from KESTREL left {scope.box.LastWhisperFrom ?? "nobody"} to answer, {scope.box.Count} lines");
        });

        return failures;
    }
}
