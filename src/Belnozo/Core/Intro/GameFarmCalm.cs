using Belnozo.Core.Intro;

namespace Belnozo.Core;

/// <summary>The farm's calm, as the game holds it: from the quest's step of the wood for the oven,
/// the same step the story's own rule names.</summary>
public sealed partial class Game
{
    internal static readonly int FarmCalmFromStep = StoryCalm.FarmFromStep;
}
