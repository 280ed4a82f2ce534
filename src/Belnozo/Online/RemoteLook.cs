using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Online;

/// <summary>What destinations draw to stand somewhere as a player.</summary>
public static class RemoteLook
{
    /// <summary>
    /// Pure: the avatar <paramref name="player"/>'s look describes.
    ///
    /// An unknown look — the player has not sent their model yet — is the bundled
    /// default villager's face, never a missing model.
    /// </summary>
    public static VillagerBodies.Avatar AvatarOf(RemotePlayer player)
    {
        MobBlueprint? look = player.Look;
        // A look with no cells counts as unknown, the same as a null look.
        if (look is null || look.Cells is null || look.Cells.Count == 0)
            return VillagerBodies.DefaultPlayerLook();

        var hair = Hairstyles.WornBy(look);

        // Not "player:{netId}": a remote avatar keys off its own id and version,
        // apart from the local player's.
        return VillagerBodies.FromCells($"remote:{player.NetId}:{player.Version}", MobDatabase.AvatarCells(look), hair);
    }
}
