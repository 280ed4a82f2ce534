/*
 * Holds is true during a world boss fight or whenever a scene exists.
 */
namespace Belnozo.Core;

public static class FightCommerce
{
    public const string Words = "NOT NOW - THE FIGHT IS ON";

    public static bool Holds(StoryFacts facts, bool worldBossFight)
        => worldBossFight || facts.Scene() != null;
}
