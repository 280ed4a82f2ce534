using System.Linq;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>What the seller says, as the player reads it: the speech-size text from the
    /// top of the speech down to the first choice, top to bottom and left to right, with
    /// the spaces taken out so the wrapping of the lines does not matter.</summary>
    private static string DeedSpeech(DeedTalk talk) =>
        string.Concat(PhysicsSelfTest.ReadBack(talk.Ui)
            .Where(w => w.Scale == 2 && w.Y >= talk.Box.LaidOutForChecks.SpeechY - 0.5f
                        && w.Bottom <= talk.Box.LaidOutForChecks.ChoicesY)
            .OrderBy(w => w.Y).ThenBy(w => w.X).Select(w => w.Text)).Replace(" ", "");
}
