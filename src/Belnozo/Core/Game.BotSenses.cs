using System.Numerics;
using Belnozo.Core.StoryBot;
using Belnozo.Entities;

namespace Belnozo.Core;

/// <summary>What the story bot sees of the world: distances on the ground, the creatures that would
/// fight it, the food on its bar and the flax it could pull.</summary>
public sealed partial class Game
{
    /// <summary>The distance between two points on the ground, heights aside.</summary>
    private static float BotFlat(Vector3 a, Vector3 b) => Vector2.Distance(new Vector2(a.X, a.Z), new Vector2(b.X, b.Z));

    /// <summary>A creature that would fight the captain: alive, in the world and not a peaceful
    /// one left alone, nor a puppet of a scene.</summary>
    private static bool BotIsFoe(Mob mob) =>
        mob.IsAlive && !mob.IsPuppet
        && (mob.Kind.Temper == MobTemper.Aggressive || mob.LastAttacker is not null);

    /// <summary>The nearest foe within the reach on the ground, or null when none is.</summary>
    private Mob? BotHostile(float reach)
    {
        Mob? nearest = null;
        float best = reach;
        foreach (var mob in _entities.Mobs)
        {
            if (!BotIsFoe(mob)) continue;
            float d = BotFlat(mob.Feet, _player.Position);
            if (d >= best) continue;
            best = d;
            nearest = mob;
        }
        return nearest;
    }

    /// <summary>The bar square holding the food that heals most, -1 when the bar holds none.</summary>
    private int BotBestMealOnTheBar()
    {
        int best = -1;
        float bestHeals = -1f;
        // A tie keeps the earlier square.
        for (int c = 0; c < 6; c++)
        {
            if (_player.Hotbar[c] is not { } it || !Belnozo.Core.Intro.MealLesson.Edible(it)) continue;
            float heals = it.Food?.Heals ?? 0f;
            if (heals > bestHeals) { bestHeals = heals; best = c; }
        }
        return best;
    }

    /// <summary>The nearest wild flax still standing to be pulled, or null.</summary>
    private WildFlax.Plant? BotNearestWildFlax(BotBrain bot)
    {
        if (_wildFlax is null) return null;
        WildFlax.Plant? nearest = null;
        float best = float.MaxValue;
        foreach (var plant in _wildFlax.Standing)
        {
            if (plant.Gone || _resources.IsWorked(plant.At)) continue;
            float d = BotFlat(plant.At, _player.Position);
            if (d >= best) continue;
            best = d;
            nearest = plant;
        }
        return nearest;
    }
}
