using System;
using System.Numerics;

using Belnozo.World;

namespace Belnozo.Rendering;

/// <summary>
/// Voxel models: the player built on a design grid scaled into micro units, the creatures,
/// the held weapons and tools, and the resource piles.
/// </summary>
public static class ModelLibrary
{
    /// <summary>
    /// Every design coordinate and joint below is derived from this value, so a change of player
    /// height rescales the whole player.
    /// </summary>
    public static readonly int PlayerUnits = MicroBlockScale.UnitsFor(Belnozo.Core.Player.Height);

    /// <summary>
    /// The spine sits at 32, so design x and z from -7 to 6 map to micro coordinates of 0 or more.
    /// This holds only while DesignScale stays below about 4.5, since -7 times the scale must not
    /// pass -32.
    /// </summary>
    private const float SpineX = 32f;
    private const float SpineZ = 32f;
    /// <summary>
    /// The design grid is 25 rows tall, so design row 24 ends at PlayerUnits. The scale is
    /// fractional, so a design voxel can cover a different number of micro units from row to row.
    /// </summary>
    private static readonly float DesignScale = PlayerUnits / 25f;

    /// <summary>
    /// This value is also used as the tip coordinate of the greatsword, spear and staff, so
    /// changing it reshapes those models.
    /// </summary>
    public const int HumanoidUnits = 30;

    /// <summary>The player sheet spans a 2x2x2 chunk patch, the spine at {32,32}.</summary>
    public const int PlayerChunksX = 2;
    public const int PlayerChunksY = 2;
    public const int PlayerChunksZ = 2;

    public const int BruteUnits = 34;
    public const int SlimeUnits = 16;
    public const int WolfUnits = 16;

    public const int WeaponUnits = 32;
    private const BlockType Blade = BlockType.MatPrimary;
    private const BlockType Grip = BlockType.MatSecondary;
    private const BlockType Trim = BlockType.MatAccent;

    /// <summary>
    /// This constant and AxeHaftTopUnits are used throughout as plain coordinates, not only in the
    /// axe: 15 and 16 form the two-unit centre column of the 32-unit weapon grid. Changing either
    /// value moves or reshapes almost every model here.
    /// </summary>
    public const int AxeHeadBottomUnits = 15;
    public const int AxeHaftTopUnits = 20;

    public const int ArmourHeldUnits = 32;

    public static void Skeleton(Chunk c)
    {
        // ribcage torso
        VoxelModel.Box(c, 14, 17, 2, 9, 11, 13, BlockType.Bone);
        VoxelModel.Box(c, 14, 17, 2, 9, 18, AxeHaftTopUnits, BlockType.Bone);
        VoxelModel.Box(c, 14, 17, 10, 21, 11, AxeHaftTopUnits, BlockType.Bone);

        // i takes the values 12, 15 and 18, giving three cross-bars.
        for (int i = 12; i <= AxeHaftTopUnits; i += 3)                            // rib cross-bars
            VoxelModel.Box(c, 13, 13, i, i, 11, AxeHaftTopUnits, BlockType.Bone);

        // skull with glowing eyes
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 10, AxeHaftTopUnits, 7, 9, BlockType.Bone);
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 10, AxeHaftTopUnits, 22, 24, BlockType.Bone);
        VoxelModel.Box(c, 12, 19, 22, 29, 12, 19, BlockType.Bone);
        VoxelModel.Box(c, 19, 19, 26, 27, 13, 14, BlockType.Eye);
        VoxelModel.Box(c, 19, 19, 26, 27, 17, 18, BlockType.Eye);
    }

    // Design space to micro units: design x runs along micro z and design z along micro x,
    // both centred on the spine; a design voxel spans [Lo, Hi] inclusive.
    private static int LoZ(int designX) => (int)MathF.Floor(designX * DesignScale) + (int)SpineZ;
    /// <summary>
    /// The upper edge is taken from the next voxel's lower edge minus one, so the bounds stay
    /// inclusive. A design voxel never yields an empty span while the scale is at least 1.
    /// </summary>
    private static int HiZ(int designX) => (int)MathF.Floor((designX + 1) * DesignScale) - 1 + (int)SpineZ;
    private static int LoX(int designZ) => (int)MathF.Floor(designZ * DesignScale) + (int)SpineX;
    private static int HiX(int designZ) => (int)MathF.Floor((designZ + 1) * DesignScale) - 1 + (int)SpineX;
    /// <summary>
    /// Y has no spine offset. Design row 0 sits on the micro floor, and every design y used here is
    /// 0 or more.
    /// </summary>
    private static int LoY(int designY) => (int)MathF.Floor(designY * DesignScale);
    private static int HiY(int designY) => (int)MathF.Floor((designY + 1) * DesignScale) - 1;

    /// <summary>
    /// The arguments are in design order (x, y, z), but design z feeds micro x and design x feeds
    /// micro z. Swapping them here turns the model a quarter turn.
    /// </summary>
    private static void DFill(MicroCanvas c, int x0, int x1, int y0, int y1, int z0, int z1, BlockType mat)
    {
        c.Box(LoX(z0), HiX(z1), LoY(y0), HiY(y1), LoZ(x0), HiZ(x1), mat);
    }

    public static void PaintDesignVoxel(MicroCanvas c, int designX, int designY, int designZ, BlockType block, int yLift = 0)
    {
        // This uses the same axis swap as DFill. yLift shifts only the micro y bounds, after
        // scaling, so it moves the voxel by whole micro units rather than design rows.
        var (x0, x1, y0, y1, z0, z1) = DesignVoxelBox(designX, designY, designZ, yLift);
        c.Box(x0, x1, y0, y1, z0, z1, block);
    }

    public static (int, int, int, int, int, int) DesignVoxelBox(int designX, int designY, int designZ, int yLift = 0)
        => (LoX(designZ), HiX(designZ), LoY(designY) + yLift, HiY(designY) + yLift, LoZ(designX), HiZ(designX));

    public static int DesignRowFloor(int designY) => LoY(designY);

    /// <summary>
    /// The centre is (Lo + Hi + 1) / 2 because Hi is inclusive. Lo 34 and Hi 35 give 35.0, the
    /// boundary between the two micro cells, not 34.5.
    /// </summary>
    public static Vector3 DesignVoxelCentre(int designX, int designY, int designZ)
        => new Vector3((LoX(designZ) + HiX(designZ) + 1) * 0.5f,
                       (LoY(designY) + HiY(designY) + 1) * 0.5f,
                       (LoZ(designX) + HiZ(designX) + 1) * 0.5f);

    /// <summary>
    /// This is the micro units per design voxel, before flooring. It is the same factor the Lo and
    /// Hi edges are built from.
    /// </summary>
    public static float DesignVoxelUnits => DesignScale;

    // fills the box and its mirror across design x = 0
    private static void DMirror(MicroCanvas c, int x0, int x1, int y0, int y1, int z0, int z1, BlockType mat)
    {
        // The spine lies between design x = -1 and 0, not on 0. At a scale of 2.4, x = 0 covers
        // micro 32 to 33 and x = -1 covers 29 to 31. That is why the face features below are not
        // symmetric about x = 0 and are placed one by one, not mirrored.
        DFill(c, x0, x1, y0, y1, z0, z1, mat);
        DFill(c, -x1, -x0, y0, y1, z0, z1, mat);
    }

    /// <summary>
    /// The torso and head span design x from -6 to 6 and rows 6 to 21. Rows 0 to 5 and the arms
    /// belong to the separate limb meshes, so they must not be drawn here or they would not move
    /// with their joints.
    /// </summary>
    public static void PlayerBody(MicroCanvas c)
    {
        // -- torso --------------------------------------------------------
        // a leather shirt and a packed tunic are two blocks:
        // the collar has opened one button low, and each breast carries the one
        // worn-cloth step about it.
        DFill(c, -4, 4, 6, 12, -2, 2, BlockType.Tunic);
        // The leather, metal and hair spans below lie inside the tunic and skin fills. They are
        // drawn after those fills so that they replace them.
        DFill(c, -4, 4, 6, 6, -2, 2, BlockType.Leather);
        DFill(c, -4, 4, 6, 6, 3, 3, BlockType.Leather);
        DFill(c, -1, 1, 6, 6, 3, 3, BlockType.Metal);
        DMirror(c, 1, 2, 8, 8, 3, 3, BlockType.Leather);
        DMirror(c, 2, 3, 9, 12, 3, 3, BlockType.Leather);
        DMirror(c, 4, 4, 7, 12, 3, 3, BlockType.Leather);
        DFill(c, -3, 3, 8, 13, -5, -3, BlockType.Canvas);
        DFill(c, -3, 3, 13, 13, -5, -3, BlockType.Leather);         // the belt, across the seam
        DFill(c, -4, 4, 9, 9, -5, -3, BlockType.Leather);           // ... and over the hips

        // -- head: dark hair on three sides, a bare face on the fourth ----
        DFill(c, -5, 5, 13, 21, -3, 3, BlockType.Skin);
        DFill(c, -5, 5, 13, 20, -3, -3, BlockType.Hair);            // back
        DMirror(c, 5, 5, 13, 17, -3, 1, BlockType.Hair);            // both sides
        DFill(c, -5, 5, 20, 21, -3, 1, BlockType.Hair);             // top
        DMirror(c, 6, 6, 16, 17, -1, 0, BlockType.Skin);            // the ear that shows to the side

        // The face: dark irises with white beside them, nose, beard and mouth.
        DFill(c, -4, -2, 17, 19, 3, 3, BlockType.Dark);             // the left iris, within the white
        DFill(c, 2, 3, 17, 18, 3, 3, BlockType.Dark);               // the right
        DFill(c, -3, -3, 19, 19, 3, 3, BlockType.White);            // the brow showing over each iris
        DFill(c, 3, 3, 18, 18, 3, 3, BlockType.White);              // the lower lid
        DFill(c, -4, -2, 20, 20, 3, 3, BlockType.Hair);             // the fringe, dropping over the forehead
        DFill(c, 2, 4, 19, 19, 3, 3, BlockType.Hair);               // ... and over the one to the side, no lashes
        DFill(c, -1, 1, 15, 16, 3, 4, BlockType.Skin);              // the nose, cheekbone to mouth
        DFill(c, -3, 2, 14, 14, 3, 3, BlockType.Hair);              // the two blocks of beard below the
        DFill(c, -1, 1, 14, 14, 4, 4, BlockType.Hair);              // mouth
        DFill(c, -4, -4, 15, 15, 3, 3, BlockType.Hair);             // ... with the beard's left edge picked out
        DFill(c, -2, 1, 13, 13, 3, 3, BlockType.Dark);              // ... and the mouth under it
        DFill(c, 2, 2, 13, 14, 3, 3, BlockType.Dark);
    }

    /// <summary>
    /// The left leg of the player. Each of the four limbs is its own mesh, so the renderer
    /// can swing a limb about its own joint without moving the rest of the body.
    /// </summary>
    public static void PlayerLegLeft(MicroCanvas c)
    {
        // Leg rows 0 to 5 end where the torso starts at row 6. HipLeft is taken at LoY(6), the
        // same seam, so the leg swings from its top edge.
        DFill(c, -4, -1, 0, 1, -3, 2, BlockType.Boots);            // boots and soles
        DFill(c, -4, -1, 0, 0, 2, 2, BlockType.Leather);          // cuffs, knee to boot
        // The left leg spans design x from -4 to -1, and HipLeft is centred on that span. If this
        // span changes, the hip must change with it.
        DFill(c, -4, -1, 2, 5, -2, 2, BlockType.Trousers);           // down the side, knee to ankle
    }

    public static void PlayerLegRight(MicroCanvas c)
    {
        DFill(c, 1, 4, 0, 1, -3, 2, BlockType.Boots);
        DFill(c, 1, 4, 2, 5, -2, 2, BlockType.Trousers);
    }


    /// <summary>
    /// The arms: tunic sleeves with a leather band, and the hands below them.
    /// </summary>
    public static void PlayerArmLeft(MicroCanvas c)
    {
        // The arm runs from design row 6 to 12, with the hand at rows 6 to 7. The shoulder joint
        // uses HiY(12), the top row of this box.
        DFill(c, -6, -5, 7, 12, -2, 1, BlockType.Tunic);
        DFill(c, -6, -5, 8, 8, 3, 3, BlockType.Leather);
        // The hand reaches one column wider than the sleeve, from -7 to -5. HandLeft is centred on
        // that span, not on the sleeve.
        DFill(c, -7, -5, 6, 7, -2, 1, BlockType.Boots);
    }

    public static void PlayerArmRight(MicroCanvas c)
    {
        DFill(c, 5, 6, 7, 12, -2, 1, BlockType.Tunic);
        DFill(c, 5, 6, 8, 8, 3, 3, BlockType.Leather);
        // HandRight is centred on this 5 to 7 span at row 6.
        DFill(c, 5, 7, 6, 7, -2, 1, BlockType.Boots);
    }

    /// <summary>
    /// The brute: back, shoulders, and arms a mass reading much larger than the
    /// humanoid's chassis, head lost between them.
    /// </summary>
    public static void Brute(Chunk c)
    {
        VoxelModel.Box(c, 12, 19, 0, 10, 9, 14, BlockType.FurDark);
        VoxelModel.Box(c, 12, 19, 0, 10, 17, 22, BlockType.FurDark);
        VoxelModel.Box(c, 11, AxeHaftTopUnits, 11, 24, 8, 23, BlockType.Fur);                              // back
        VoxelModel.Box(c, 12, 19, 8, 23, 3, 7, BlockType.Fur);                                   // arms
        VoxelModel.Box(c, 12, 19, 8, 23, 24, 28, BlockType.Fur);
        VoxelModel.Box(c, 12, 19, 8, 10, 3, 7, BlockType.Claw);                                 // claws
        VoxelModel.Box(c, 12, 19, 8, 10, 24, 28, BlockType.Claw);
        VoxelModel.Box(c, 12, 19, 25, 31, 11, AxeHaftTopUnits, BlockType.Fur);                             // the head: small, behind
        VoxelModel.Box(c, 19, 19, 28, 29, 12, 13, BlockType.Eye);
        VoxelModel.Box(c, 19, 19, 28, 29, 18, 19, BlockType.Eye);
    }

    /// <summary>
    /// The gel blob: wider than tall, an ellipsoid on a flat base, with two eyes.
    /// </summary>
    public static void Slime(Chunk c)
    {
        VoxelModel.Ellipsoid(c, 16, 8, 16, 8, 8, 8, BlockType.SlimeBody);
        VoxelModel.Box(c, 8, 24, 0, 1, 8, 24, BlockType.SlimeBody);      // the flat base it sits on
        VoxelModel.Box(c, 23, 24, 9, 11, 12, 13, BlockType.Eye);
        VoxelModel.Box(c, 23, 24, 9, 11, 19, AxeHaftTopUnits, BlockType.Eye);
    }

    /// <summary>The wolf: a knee-high four-legged body with a brush tail.</summary>
    public static void Wolf(Chunk c)
    {
        VoxelModel.Box(c, 9, 22, 7, 12, 13, 18, BlockType.Fur);                                  // shoulders
        VoxelModel.Box(c, 10, 12, 0, 7, 13, 14, BlockType.FurDark);                                // limbs
        VoxelModel.Box(c, 10, 12, 0, 7, 17, 18, BlockType.FurDark);
        VoxelModel.Box(c, 19, 21, 0, 7, 13, 14, BlockType.FurDark);
        VoxelModel.Box(c, 19, 21, 0, 7, 17, 18, BlockType.FurDark);
        VoxelModel.Box(c, 22, 26, 8, 13, 13, 18, BlockType.Fur);                                 // head
        VoxelModel.Box(c, 26, 28, 8, 10, 14, 17, BlockType.FurDark);                               // muzzle
        VoxelModel.Box(c, 26, 26, 11, 12, 14, 14, BlockType.Eye);                                  // eyes
        VoxelModel.Box(c, 26, 26, 11, 12, 17, 17, BlockType.Eye);
        VoxelModel.Box(c, 22, 23, 14, AxeHeadBottomUnits, 13, 14, BlockType.FurDark);                            // ears
        VoxelModel.Box(c, 22, 23, 14, AxeHeadBottomUnits, 17, 18, BlockType.FurDark);
        VoxelModel.Box(c, 5, 8, 10, 12, AxeHeadBottomUnits, 16, BlockType.Fur);                                  // brush
    }

    /// <summary>
    /// The animals, one silhouette per species, none of them bigger than the wolf.
    /// </summary>
    public static void Sheep(Chunk c)
    {
        VoxelModel.Box(c, 8, 22, 8, AxeHeadBottomUnits, 12, 19, BlockType.WoolBlue);                                // the fleece, no seam through its length
        VoxelModel.Box(c, 10, 12, 0, 8, 12, 13, BlockType.LeatherDark);                                // the legs
        VoxelModel.Box(c, 10, 12, 0, 8, 18, 19, BlockType.LeatherDark);
        VoxelModel.Box(c, 19, 21, 0, 8, 12, 13, BlockType.LeatherDark);
        VoxelModel.Box(c, 19, 21, 0, 8, 18, 19, BlockType.LeatherDark);
        VoxelModel.Box(c, 22, 26, 9, 13, 13, 18, BlockType.LeatherDark);                               // head
        VoxelModel.Box(c, 22, 24, 13, AxeHeadBottomUnits, 13, 18, BlockType.WoolBlue);                                // the wool tuft on the crown
        VoxelModel.Box(c, 26, 26, 11, 12, 14, 14, BlockType.Eye);
        VoxelModel.Box(c, 26, 26, 11, 12, 17, 17, BlockType.Eye);
    }

    public static void Boar(Chunk c)
    {
        VoxelModel.Box(c, 8, 21, 7, 13, 12, 19, BlockType.FurDark);                                 // the barrel the bristles ride
        VoxelModel.Box(c, 10, 12, 0, 7, 12, 13, BlockType.FurDark);                                // limbs
        VoxelModel.Box(c, 10, 12, 0, 7, 18, 19, BlockType.FurDark);
        VoxelModel.Box(c, 18, AxeHaftTopUnits, 0, 7, 12, 13, BlockType.FurDark);
        VoxelModel.Box(c, 18, AxeHaftTopUnits, 0, 7, 18, 19, BlockType.FurDark);
        VoxelModel.Box(c, 16, AxeHaftTopUnits, 13, AxeHeadBottomUnits, 14, 17, BlockType.Fur);                                  // the ridge of bristles standing on it
        VoxelModel.Box(c, 21, 25, 7, 12, 13, 18, BlockType.FurDark);                               // head
        VoxelModel.Box(c, 25, 27, 8, 10, 14, 17, BlockType.Fur);                                   // snout
        VoxelModel.Box(c, 26, 27, 10, 11, 13, 13, BlockType.Bone);                                 // tusks
        VoxelModel.Box(c, 26, 27, 10, 11, 18, 18, BlockType.Bone);
        VoxelModel.Box(c, 25, 25, 11, 12, 14, 14, BlockType.EyeDark);                              // eyes, small and dark against the bristles
        VoxelModel.Box(c, 25, 25, 11, 12, 17, 17, BlockType.EyeDark);
    }

    public static void Stag(Chunk c)
    {
        VoxelModel.Box(c, 9, 21, 14, AxeHaftTopUnits, 13, 18, BlockType.Fur);                               // the barrel, high on its legs
        VoxelModel.Box(c, 10, 11, 0, 14, 13, 14, BlockType.Fur);                                // limbs
        VoxelModel.Box(c, 10, 11, 0, 14, 17, 18, BlockType.Fur);
        VoxelModel.Box(c, 19, AxeHaftTopUnits, 0, 14, 13, 14, BlockType.Fur);
        VoxelModel.Box(c, 19, AxeHaftTopUnits, 0, 14, 17, 18, BlockType.Fur);
        VoxelModel.Box(c, 21, 23, 18, 24, 14, 17, BlockType.Fur);                               // neck up and out
        VoxelModel.Box(c, 23, 27, 21, 24, 14, 17, BlockType.Fur);                               // head
        VoxelModel.Box(c, 27, 28, 21, 22, AxeHeadBottomUnits, 16, BlockType.FurDark);                                  // muzzle
        VoxelModel.Box(c, 23, 24, 25, 29, 13, 13, BlockType.Bone);                                 // antlers
        VoxelModel.Box(c, 23, 24, 25, 29, 18, 18, BlockType.Bone);
        VoxelModel.Box(c, 24, 27, 28, 29, 13, 13, BlockType.Bone);
        VoxelModel.Box(c, 24, 27, 28, 29, 18, 18, BlockType.Bone);
        VoxelModel.Box(c, 21, 22, 27, 28, 13, 13, BlockType.Bone);
        VoxelModel.Box(c, 21, 22, 27, 28, 18, 18, BlockType.Bone);
        VoxelModel.Box(c, 26, 26, 22, 23, 14, 14, BlockType.EyeDark);
        VoxelModel.Box(c, 26, 26, 22, 23, 17, 17, BlockType.EyeDark);
    }

    public static void Scorpion(Chunk c)
    {
        VoxelModel.Box(c, 10, AxeHaftTopUnits, 3, 7, 11, AxeHaftTopUnits, BlockType.LeatherDark);                           // the carapace, flat and low
        // The legs sit at x = 11, 14, 17 and 20, each two wide with a one-unit gap, mirrored
        // across z.
        for (int k = 0; k < 4; k++)
        { int x = 11 + k * 3; VoxelModel.Box(c, x, x + 1, 0, 4, 8, 10, BlockType.LeatherDark); VoxelModel.Box(c, x, x + 1, 0, 4, 21, 23, BlockType.LeatherDark); }  // four legs a side
        VoxelModel.Box(c, AxeHaftTopUnits, 25, 3, 6, 10, 12, BlockType.LeatherDark);                          // the forward claws
        VoxelModel.Box(c, AxeHaftTopUnits, 25, 3, 6, 19, 21, BlockType.LeatherDark);
        VoxelModel.Box(c, 25, 27, 3, 6, 9, 12, BlockType.Leather);                               // the pincers themselves
        VoxelModel.Box(c, 25, 27, 3, 6, 19, 22, BlockType.Leather);
        VoxelModel.Box(c, AxeHaftTopUnits, 23, 4, 8, 14, 17, BlockType.LeatherDark);                          // the head
        VoxelModel.Box(c, 23, 23, 6, 7, 14, 14, BlockType.Eye);                                  // the two eyes on the front of the head
        VoxelModel.Box(c, 23, 23, 6, 7, 17, 17, BlockType.Eye);
        VoxelModel.Box(c, 7, 10, 6, 8, AxeHeadBottomUnits, 16, BlockType.LeatherDark);                                 // a tail turned up behind, reading as a recurve
        VoxelModel.Box(c, 5, 7, 8, 13, AxeHeadBottomUnits, 16, BlockType.LeatherDark);
        VoxelModel.Box(c, 5, 8, 13, AxeHeadBottomUnits, AxeHeadBottomUnits, 16, BlockType.LeatherDark);
        VoxelModel.Box(c, 8, 9, 12, 14, AxeHeadBottomUnits, 16, BlockType.Bone);                                // and the bone barb at its tip
    }

    public static void Vulture(Chunk c)
    {
        VoxelModel.Box(c, 11, 19, 8, AxeHeadBottomUnits, 13, 18, BlockType.FurDark);                                // the body
        VoxelModel.Box(c, 13, 14, 0, 8, 14, AxeHeadBottomUnits, BlockType.Bone);                                // shanks
        VoxelModel.Box(c, 13, 14, 0, 8, 16, 17, BlockType.Bone);
        VoxelModel.Box(c, 10, AxeHaftTopUnits, 10, 16, 9, 12, BlockType.FurDark);                         // the folded, dark outer wing
        VoxelModel.Box(c, 10, AxeHaftTopUnits, 10, 16, 19, 22, BlockType.FurDark);
        VoxelModel.Box(c, 8, 12, 9, 12, 10, 11, BlockType.Fur);                                 // the pale leading edge, each side, reading as the same wing laid out
        VoxelModel.Box(c, 8, 12, 9, 12, AxeHaftTopUnits, 21, BlockType.Fur);
        VoxelModel.Box(c, 19, 21, 13, 17, 14, 17, BlockType.Leather);                             // the dark head
        VoxelModel.Box(c, 21, 24, AxeHeadBottomUnits, 18, 14, 17, BlockType.Leather);                             // the naked neck reaching forward
        VoxelModel.Box(c, 24, 26, AxeHeadBottomUnits, 16, AxeHeadBottomUnits, 16, BlockType.Bone);                                // the beak
        VoxelModel.Box(c, 23, 23, 17, 17, 14, 14, BlockType.Eye);                               // an eye a side, on the forward-facing corners only
        VoxelModel.Box(c, 23, 23, 17, 17, 17, 17, BlockType.Eye);
    }

    /// <summary>The yeti: taller than the brute and the player both. Off-white fur,
    /// ice-blue low on each flank.</summary>
    public static void Yeti(Chunk c)
    {
        VoxelModel.Box(c, 11, 19, 12, 26, 10, 21, BlockType.Snow);                                      // torso
        VoxelModel.Box(c, 12, AxeHeadBottomUnits, 0, 13, 11, AxeHeadBottomUnits, BlockType.Snow);                       // knuckle-walking arms, elbows low
        VoxelModel.Box(c, 12, AxeHeadBottomUnits, 0, 13, 17, AxeHaftTopUnits, BlockType.Snow);
        VoxelModel.Box(c, 12, 17, 9, 25, 6, 9, BlockType.Snow);                                     // legs
        VoxelModel.Box(c, 12, 17, 9, 25, 22, 25, BlockType.Snow);
        VoxelModel.Box(c, 12, 17, 8, 10, 6, 9, BlockType.Ice);                                 // the ice-blue flank
        VoxelModel.Box(c, 12, 17, 8, 10, 22, 25, BlockType.Ice);
        VoxelModel.Box(c, 17, 22, 24, 29, 12, 19, BlockType.Snow);                                      // head
        VoxelModel.Box(c, 22, 23, 25, 27, 13, 18, BlockType.LeatherDark);                               // the face patch the fur part around
        VoxelModel.Box(c, 23, 23, 26, 27, 14, 14, BlockType.EyeDark);                               // black eyes, beady and minor -- uncanny rather than monstrous
        VoxelModel.Box(c, 23, 23, 26, 27, 17, 17, BlockType.EyeDark);
        VoxelModel.Box(c, 22, 23, 24, 25, 13, 13, BlockType.Bone);                                 // small ears
        VoxelModel.Box(c, 22, 23, 24, 25, 18, 18, BlockType.Bone);
    }


    /// <summary>
    /// The held weapon, one model per archetype.
    /// </summary>
    public static Action<Chunk> Weapon(Items.Archetype archetype) => archetype switch
    {
        Items.Archetype.Dagger => Dagger,
        Items.Archetype.Axe => Axe,
        Items.Archetype.Hammer => Hammer,
        Items.Archetype.Spear => Spear,
        Items.Archetype.Greatsword => Greatsword,
        Items.Archetype.Staff => Staff,
        Items.Archetype.Bow => Bow,
        Items.Archetype.Musket => Musket,
        Items.Archetype.Shield => Shield,
        Items.Archetype.Pickaxe => Pickaxe,
        _ => Sword            // every other archetype takes the sword
    };

    private static void Shield(Chunk c)                   // the kite shield
    {
        // The outline is a disc about the centre z = 16, y = 8. 53.29 is 7.3 squared, the outer
        // radius, and 38.44 is 6.2 squared, so a cell between the two radii is a rim cell. Using
        // these squared radii avoids a square root per cell.
        for (int y = 1; y <= AxeHeadBottomUnits; y++)
            for (int z = 9; z <= 23; z++)
            {
                float d = (z - 16) * (z - 16) + (y - 8) * (y - 8);   // a half-unit ellipse, lest the unit grid
                if (d > 53.29f) continue;                            // notch the flanks square
                // The face is the layer at 15. Rim cells also get a second layer at 16, behind it,
                // so only the edge is thickened.
                VoxelModel.Box(c, z, z, y, y, AxeHeadBottomUnits, AxeHeadBottomUnits, BlockType.MatPrimary);
                if (d > 38.44f) VoxelModel.Box(c, z, z, y, y, 16, 16, BlockType.MatAccent);
            }
        VoxelModel.Box(c, AxeHeadBottomUnits, 17, 7, 9, 16, 16, BlockType.MatAccent);                   // crest boss
        // The handle goes on the back layer at 16, at rows 7 to 8, the same height as the crest
        // boss.
        ForgeModelBuilder.ShieldHandle(c, (7, 8), 16);
    }

    private static void Sword(Chunk c)
    {
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 2, 7, AxeHeadBottomUnits, 16, BlockType.MatSecondary);           // panel pair over the grip
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 1, 1, AxeHeadBottomUnits, 16, BlockType.MatAccent);             // pommel
        VoxelModel.Box(c, 12, 19, 8, 8, 14, 17, BlockType.MatAccent);           // crossguard
        VoxelModel.Box(c, 14, 17, 9, 26, AxeHeadBottomUnits, 16, BlockType.MatPrimary);        // blade
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 27, 28, AxeHeadBottomUnits, 16, BlockType.MatPrimary);       // tapering point
    }

    private static void Greatsword(Chunk c)
    {
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 1, 9, AxeHeadBottomUnits, 16, BlockType.MatSecondary);           // two hands' grip
        VoxelModel.Box(c, 14, 17, 0, 0, AxeHeadBottomUnits, 16, BlockType.MatAccent);             // pommel
        VoxelModel.Box(c, 10, 21, 10, 11, 14, 17, BlockType.MatAccent);         // cross-guard, a hand a side
        VoxelModel.Box(c, 13, 18, 12, 28, 14, 17, BlockType.MatPrimary);        // blade
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 29, HumanoidUnits, AxeHeadBottomUnits, 16, BlockType.MatPrimary);       // point
    }

    private static void Dagger(Chunk c)
    {
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 2, 6, AxeHeadBottomUnits, 16, BlockType.MatSecondary);           // a hand's grip
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 1, 1, AxeHeadBottomUnits, 16, BlockType.MatAccent);             // pommel
        VoxelModel.Box(c, 13, 18, 7, 7, AxeHeadBottomUnits, 16, BlockType.MatAccent);           // crossguard
        VoxelModel.Box(c, 14, 17, 8, 16, AxeHeadBottomUnits, 16, BlockType.MatPrimary);        // blade
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 17, 18, AxeHeadBottomUnits, 16, BlockType.MatPrimary);       // point
    }

    private static void Axe(Chunk c)
    {
        // A one-handed axe: grip, a short haft, and a wedge head on the
        // blade's own side of it, so it reads as an axe and not a second sword.
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 1, AxeHaftTopUnits, AxeHeadBottomUnits, 16, BlockType.MatSecondary);        // the grip, then the haft
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 0, 0, AxeHeadBottomUnits, 16, BlockType.MatAccent);          // pommel
        VoxelModel.Box(c, 17, 19, AxeHeadBottomUnits, 21, 14, 17, BlockType.MatPrimary);     // the eye, back of the head
        VoxelModel.Box(c, AxeHaftTopUnits, 21, 14, 22, 14, 17, BlockType.MatPrimary);     // the wedge that turns back down to the bit
        VoxelModel.Box(c, 22, 22, 13, 23, 14, 17, BlockType.MatPrimary);     // the bit itself
        VoxelModel.Box(c, 13, 14, 16, AxeHaftTopUnits, AxeHeadBottomUnits, 16, BlockType.MatAccent);     // guard at the haft's foot
    }

    private static void Pickaxe(Chunk c)                   // the iron pickaxe
    {
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 1, 19, AxeHeadBottomUnits, 16, BlockType.MatSecondary);      // the haft
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 0, 0, AxeHeadBottomUnits, 16, BlockType.MatAccent);        // pommel
        VoxelModel.Box(c, 14, 17, 18, 21, 14, 17, BlockType.MatAccent);      // the head band, between haft and heads
        VoxelModel.Box(c, 9, 22, AxeHaftTopUnits, 21, AxeHeadBottomUnits, 16, BlockType.MatPrimary);     // crossbar, arms reaching both ways
        VoxelModel.Box(c, 7, 8, 18, AxeHaftTopUnits, AxeHeadBottomUnits, 16, BlockType.MatPrimary);     // one pick head curving down on one side
        VoxelModel.Box(c, 23, 24, 18, AxeHaftTopUnits, AxeHeadBottomUnits, 16, BlockType.MatPrimary);  // ... and the other on the other side
        VoxelModel.Box(c, 6, 6, 16, 18, AxeHeadBottomUnits, 16, BlockType.MatPrimary);       // the points themselves, one per head
        VoxelModel.Box(c, 25, 25, 16, 18, AxeHeadBottomUnits, 16, BlockType.MatPrimary);
    }

    private static void Hammer(Chunk c)
    {
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 1, 19, AxeHeadBottomUnits, 16, BlockType.MatSecondary);       // the grip
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 0, 0, AxeHeadBottomUnits, 16, BlockType.MatAccent);      // pommel
        VoxelModel.Box(c, 11, AxeHaftTopUnits, 16, 23, 13, 18, BlockType.MatPrimary);   // head
        VoxelModel.Box(c, 10, 21, 18, 21, 12, 19, BlockType.MatAccent);   // the metal band where head meets shaft
    }

    /// <summary>
    /// The smith's hammer: a head on a short shaft, one striking edge, metal bands
    /// and a cap on the handle.
    /// </summary>
    public static void SmithHammer(Chunk c)
    {
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 1, 17, AxeHeadBottomUnits, 16, BlockType.MatSecondary);      // the shaft, out from the head's back
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 0, 0, AxeHeadBottomUnits, 16, BlockType.MatAccent);      // the cap
        VoxelModel.Box(c, 13, AxeHaftTopUnits, 17, 22, 13, 18, BlockType.MatPrimary);   // the head
        VoxelModel.Box(c, 10, 12, 18, 21, 14, 17, BlockType.MatPrimary);   // one striking edge...
        VoxelModel.Box(c, 13, AxeHaftTopUnits, 19, AxeHaftTopUnits, 12, 12, BlockType.MatAccent);  // ... and the bands pinned around the head
        VoxelModel.Box(c, 13, AxeHaftTopUnits, 19, AxeHaftTopUnits, 19, 19, BlockType.MatAccent);
    }

    /// <summary>
    /// The hand saw: a blade with a toothed edge, a haft the hand grips by, a band at
    /// the metal-to-wood seam.
    /// </summary>
    public static void HandSaw(Chunk c)
    {
        VoxelModel.Box(c, 14, 17, 1, 7, AxeHeadBottomUnits, 16, BlockType.MatSecondary);      // the haft, out along the handle
        VoxelModel.Box(c, 13, 18, 0, 0, AxeHeadBottomUnits, 16, BlockType.MatAccent);      // ... ferrule at its end
        VoxelModel.Box(c, 13, 18, 8, 9, AxeHeadBottomUnits, 16, BlockType.MatAccent);      // the band where handle meets metal
        VoxelModel.Box(c, 13, 18, 10, 27, 16, 16, BlockType.MatPrimary);   // the blade
        VoxelModel.Box(c, 12, 12, 11, 26, 16, 16, BlockType.MatAccent);    // the spine along one edge
        // z takes the even values from 10 to 26, giving nine tooth tips on x = 19, one unit past
        // the blade's edge at 18.
        for (int z = 10; z <= 26; z += 2)                        // one tooth tip per two blocks
            VoxelModel.Box(c, 19, 19, z, z, 16, 16, BlockType.MatPrimary);
    }

    /// <summary>The drafting pencil: sharpened point, wooden shaft, the ferrule that
    /// makes it a pencil and not a stick.</summary>
    public static void DraftingPencil(Chunk c)
    {
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 0, 1, AxeHeadBottomUnits, 16, BlockType.MatAccent);       // the rubber, at the feet
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 2, 3, AxeHeadBottomUnits, 16, BlockType.MatPrimary);      // the ferrule
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 4, 19, AxeHeadBottomUnits, 16, BlockType.MatSecondary);     // the shaft
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, AxeHaftTopUnits, 21, AxeHeadBottomUnits, 16, BlockType.MatSecondary);
        VoxelModel.Box(c, AxeHeadBottomUnits, AxeHeadBottomUnits, 22, 23, AxeHeadBottomUnits, AxeHeadBottomUnits, BlockType.MatSecondary);   // the lead, tapering
        VoxelModel.Box(c, AxeHeadBottomUnits, AxeHeadBottomUnits, 24, 25, AxeHeadBottomUnits, AxeHeadBottomUnits, BlockType.MatPrimary);
    }

    private static void Spear(Chunk c)
    {
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 0, 23, AxeHeadBottomUnits, 16, BlockType.MatSecondary);         // butt and grip
        VoxelModel.Box(c, 14, 17, 22, 23, AxeHeadBottomUnits, 16, BlockType.MatAccent);           // ferrule
        VoxelModel.Box(c, 14, 17, 24, 29, AxeHeadBottomUnits, 16, BlockType.MatPrimary);        // the head
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, HumanoidUnits, 31, AxeHeadBottomUnits, 16, BlockType.MatPrimary);       // the point
    }

    private static void Staff(Chunk c)                     // the wood staff
    {
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 0, 25, AxeHeadBottomUnits, 16, BlockType.MatSecondary);        // grip and pommel
        VoxelModel.Box(c, 13, 13, 26, HumanoidUnits, AxeHeadBottomUnits, 16, BlockType.MatAccent);     // the crook: two prongs a
        VoxelModel.Box(c, 18, 18, 26, HumanoidUnits, AxeHeadBottomUnits, 16, BlockType.MatAccent);     // hand's grip apart, closing over
        VoxelModel.Box(c, 14, 17, HumanoidUnits, HumanoidUnits, AxeHeadBottomUnits, 16, BlockType.MatAccent);     // ... the top
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 27, 29, AxeHeadBottomUnits, 16, BlockType.MatPrimary);       // the stone held inside it
    }

    private static void Bow(Chunk c)                       // the hunter's bow: the limbs
    {                                                      // bend away from the string
        VoxelModel.Box(c, 14, AxeHeadBottomUnits, 12, 18, AxeHeadBottomUnits, 16, BlockType.MatSecondary);       // grip
        VoxelModel.Box(c, 13, 14, 19, 22, AxeHeadBottomUnits, 16, BlockType.MatPrimary);      // upper limb, belly outward
        VoxelModel.Box(c, 14, AxeHeadBottomUnits, 23, 25, AxeHeadBottomUnits, 16, BlockType.MatPrimary);
        VoxelModel.Box(c, AxeHeadBottomUnits, 17, 26, 27, AxeHeadBottomUnits, 16, BlockType.MatPrimary);
        VoxelModel.Box(c, 13, 14, 8, 11, AxeHeadBottomUnits, 16, BlockType.MatPrimary);      // lower limb
        VoxelModel.Box(c, 14, AxeHeadBottomUnits, 5, 7, AxeHeadBottomUnits, 16, BlockType.MatPrimary);
        VoxelModel.Box(c, AxeHeadBottomUnits, 17, 3, 4, AxeHeadBottomUnits, 16, BlockType.MatPrimary);     // tip of the bend
        VoxelModel.Box(c, 17, 17, 4, 26, AxeHeadBottomUnits, 16, BlockType.MatAccent);  // the string, tip to tip
    }

    private static void Musket(Chunk c)                    // the hunter's musket
    {
        VoxelModel.Box(c, 14, 16, 0, 2, 14, 17, BlockType.MatSecondary);      // the stock
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 3, 7, AxeHeadBottomUnits, 16, BlockType.MatSecondary);      // the breech
        VoxelModel.Box(c, 17, 17, 4, 5, AxeHeadBottomUnits, 16, BlockType.MatAccent);   // the pan the flash starts in
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 8, 26, AxeHeadBottomUnits, 16, BlockType.MatPrimary);      // the barrel, the longest thing carried
        VoxelModel.Box(c, 14, 17, 27, 27, 14, 17, BlockType.MatAccent);   // muzzle band
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 28, 29, AxeHeadBottomUnits, 16, BlockType.MatPrimary);      // the bore
    }

    public static void Arrow(Chunk c)                      // one held: the head at one end,
    {                                                      // the fletching at the other
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 2, 3, AxeHeadBottomUnits, 16, BlockType.MatAccent);       // the head
        VoxelModel.Box(c, AxeHeadBottomUnits, AxeHeadBottomUnits, 4, 5, AxeHeadBottomUnits, 16, BlockType.MatAccent);
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 4, 24, AxeHeadBottomUnits, 16, BlockType.MatSecondary);     // the shaft
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 25, 27, AxeHeadBottomUnits, 16, BlockType.MatPrimary);      // the fletching
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 28, 28, AxeHeadBottomUnits, 16, BlockType.MatPrimary);
    }

    public static void Bullet(Chunk c)                     // one round: a lead cube
    {
        VoxelModel.Box(c, 14, 17, 14, 17, 14, 17, BlockType.MatPrimary);       // and a cross at each face to round it off
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, 13, 18, AxeHeadBottomUnits, 16, BlockType.MatPrimary);
        VoxelModel.Box(c, AxeHeadBottomUnits, 16, AxeHeadBottomUnits, 16, 13, 18, BlockType.MatPrimary);
    }

    public static void ArrowSheaf(Chunk c)                 // the workbench's pile: three arrows
    {                                                      // side by side, heads up, fletching below
        for (int k = 0; k < 3; k++)
        {
            // o is -1, 0 or 1. The head is shifted by +o and the fletching by -o, so the outer
            // arrows lean in opposite directions while the middle one (o = 0) stands straight.
            int x = 13 + k * 3, o = k - 1;                 // the middle arrow truest
            VoxelModel.Box(c, x, x, 2, 22, AxeHeadBottomUnits, 16, BlockType.ForgeWood);
            VoxelModel.Box(c, x + o, x + o, 23, 26, AxeHeadBottomUnits, 16, BlockType.ForgeIron);
            VoxelModel.Box(c, x + o, x + o, 27, 27, AxeHeadBottomUnits, 16, BlockType.ForgeIron);
            // The fletching overlaps the shaft's bottom row, y = 2.
            VoxelModel.Box(c, x - o, x - o, 0, 2, AxeHeadBottomUnits, 16, BlockType.Thatch);
        }
    }

    public static void BulletPile(Chunk c)                 // the workbench's pellets: a cloth
    {                                                      // with a small pile of them on it
        VoxelModel.Box(c, 9, 22, 0, 0, 9, 22, BlockType.LinenCream);   // the sacking
        VoxelModel.Box(c, 12, 14, 1, 3, 13, AxeHeadBottomUnits, BlockType.ForgeIron);   // the pellets
        VoxelModel.Box(c, 16, 18, 1, 3, 12, 14, BlockType.ForgeIron);
        VoxelModel.Box(c, 14, 16, 1, 3, 16, 18, BlockType.ForgeIron);
        VoxelModel.Box(c, 18, 20, 1, 2, 16, 18, BlockType.ForgeIron);
        VoxelModel.Box(c, 11, 13, 1, 2, 17, 19, BlockType.ForgeIron);
        VoxelModel.Box(c, 14, 17, 4, 5, 14, 16, BlockType.ForgeIron);
    }

    /// <summary>
    /// A wooden crate: a lighter plank frame with darker recessed panels.
    /// </summary>
    public static void WoodenCrate(Chunk c)
    {
        VoxelModel.Box(c, 8, 23, 8, 23, 8, 9, BlockType.Plank);              // the frame, face by face
        VoxelModel.Box(c, 8, 23, 8, 23, 22, 23, BlockType.Plank);
        VoxelModel.Box(c, 8, 9, 8, 23, 8, 23, BlockType.Plank);
        VoxelModel.Box(c, 22, 23, 8, 23, 8, 23, BlockType.Plank);
        VoxelModel.Box(c, 8, 23, 8, 9, 8, 23, BlockType.Plank);
        VoxelModel.Box(c, 8, 23, 22, 23, 8, 23, BlockType.Plank);
        VoxelModel.Box(c, 8, 23, 23, 23, 14, 17, BlockType.DarkPlank);          // the panels, the
        VoxelModel.Box(c, 14, 17, 23, 23, 8, 23, BlockType.DarkPlank);           // frame's centreline breaking each way
        VoxelModel.Box(c, 8, 23, 14, 17, 8, 8, BlockType.DarkPlank);
        VoxelModel.Box(c, 8, 23, 14, 17, 23, 23, BlockType.DarkPlank);
        VoxelModel.Box(c, 8, 8, 14, 17, 8, 23, BlockType.DarkPlank);
        VoxelModel.Box(c, 23, 23, 14, 17, 8, 23, BlockType.DarkPlank);
    }

    /// <summary>The ground resources: logs and rubble, ingots, cloth bolts, hides.</summary>
    public static void Log(Chunk c, BlockType wood)         // the log: a cylinder a block long,
    {                                                      // lying across, built from boxes.
        VoxelModel.Box(c, 6, 26, 11, AxeHaftTopUnits, 12, 21, wood);                           // the cylinder, end to end
        VoxelModel.Box(c, 5, 6, 13, 18, 14, 19, BlockType.BarkOak);                             // the bark, chamfered at each end the way
        VoxelModel.Box(c, 26, 27, 13, 18, 14, 19, BlockType.BarkOak);                           // any wooden part is: a face ends where the
        VoxelModel.Box(c, 7, 25, AxeHaftTopUnits, 21, 13, AxeHaftTopUnits, BlockType.BarkOak);                           // block begins, never across its extent
        VoxelModel.Box(c, 7, 25, 12, 19, 11, 12, BlockType.BarkOak);
        VoxelModel.Box(c, 7, 25, 12, 19, 21, 22, BlockType.BarkOak);
    }

    public static void Rubble(Chunk c, BlockType rock)     // the gatherer's rubble: a made-from-boxes mound on the floor
    {
        VoxelModel.Box(c, 9, 24, 8, 14, 9, 24, rock);
        VoxelModel.Box(c, 11, 22, 14, 19, 11, 22, rock);
        VoxelModel.Box(c, 13, 19, 19, 22, 14, AxeHaftTopUnits, rock);
        VoxelModel.Box(c, AxeHeadBottomUnits, 18, 22, 24, AxeHeadBottomUnits, 18, rock);
        VoxelModel.Box(c, 6, 9, 8, 11, 13, 17, rock);
        VoxelModel.Box(c, 24, 27, 8, 10, 12, AxeHeadBottomUnits, rock);
    }

    public static void Ingots(Chunk c, BlockType metal)    // the smith's ingots: two tapered bars in a cross, stepping up
    {
        VoxelModel.Box(c, 7, 25, 8, 13, 12, 21, metal);
        VoxelModel.Box(c, 9, 23, 13, 14, 13, AxeHaftTopUnits, metal);
        VoxelModel.Box(c, 12, 21, 14, 19, 7, 25, metal);
        VoxelModel.Box(c, 13, AxeHaftTopUnits, 19, AxeHaftTopUnits, 9, 23, metal);
    }

    public static void Bolt(Chunk c, BlockType cloth)      // the tailor's bolt: rolled panels, a roll on the end
    {
        VoxelModel.Box(c, 8, 24, 8, 22, 11, 21, cloth);
        VoxelModel.Box(c, 8, 24, AxeHaftTopUnits, 22, 21, 24, cloth);
        VoxelModel.Box(c, 10, 22, 22, 23, 12, AxeHaftTopUnits, cloth);
        VoxelModel.Box(c, 6, 8, 10, 18, 13, 19, cloth);
    }

    public static void Hide(Chunk c, BlockType leather)    // the hides
    {
        VoxelModel.Box(c, 7, 25, 9, AxeHaftTopUnits, 11, 21, leather);                      // the bulk
        VoxelModel.Box(c, 5, 8, 8, 21, 10, 22, leather);                       // legs, short and flat
        VoxelModel.Box(c, 24, 27, 8, 21, 10, 22, leather);
        VoxelModel.Box(c, 14, 18, 8, 21, 10, 22, BlockType.DarkPlank);         // the seam of it, something to read as a hide and not a mound
    }

    /// <summary>
    /// The pipe joint: stacked collars with a band near the top.
    /// </summary>
    public static void Joint(Chunk c)
    {
        VoxelModel.Box(c, 10, 22, 8, AxeHaftTopUnits, 10, 22, BlockType.MatPrimary);
        VoxelModel.Box(c, 8, 24, 11, 17, 8, 24, BlockType.MatPrimary);
        VoxelModel.Box(c, 12, AxeHaftTopUnits, 6, 8, 12, AxeHaftTopUnits, BlockType.MatPrimary);
        VoxelModel.Box(c, 14, 18, AxeHaftTopUnits, 27, 14, 18, BlockType.MatAccent);
        VoxelModel.Box(c, 12, AxeHaftTopUnits, 26, 29, 12, AxeHaftTopUnits, BlockType.MatAccent);
    }

    public static void Heap(Chunk c, BlockType stuff)      // the builder's heap: a stepped mound
    {                                                      // of squared stock
        VoxelModel.Box(c, 7, 26, 8, 12, 7, 26, stuff);
        VoxelModel.Box(c, 9, 24, 12, 16, 9, 24, stuff);
        VoxelModel.Box(c, 12, 21, 16, 19, 11, 22, stuff);
        VoxelModel.Box(c, 14, 19, 19, 21, 14, 19, stuff);
    }

    /// <summary>Held armour: a breastplate with a trim band and a piece below it.</summary>
    public static void ArmourHeld(Chunk c)
    {
        VoxelModel.Box(c, 10, 21, 8, 13, 13, 19, BlockType.MatPrimary);
        VoxelModel.Box(c, 9, 22, 11, 13, 13, 19, BlockType.MatPrimary);
        VoxelModel.Box(c, 10, 21, 5, 7, 13, 19, BlockType.MatAccent);
        VoxelModel.Box(c, 12, 19, 0, 4, 14, 18, BlockType.MatSecondary);
    }

    // Joint points of the player in micro units, for swinging the limb meshes.
    public static readonly Vector3 HipLeft = new Vector3(LoX(0), LoY(6), (LoZ(-4) + HiZ(-1)) / 2f);
    public static readonly Vector3 HipRight = new Vector3(LoX(0), LoY(6), (LoZ(1) + HiZ(4)) / 2f);
    public static readonly Vector3 ShoulderLeft = new Vector3(LoX(0), HiY(12), (LoZ(-6) + HiZ(-5)) / 2f);
    public static readonly Vector3 ShoulderRight = new Vector3(LoX(0), HiY(12), (LoZ(5) + HiZ(6)) / 2f);
    public static readonly Vector3 HandRight = new Vector3(LoX(0), LoY(6), (LoZ(5) + HiZ(7)) / 2f);
    /// <summary>
    /// HiX(4) + 1 is the outer face of the nose's front design layer. The mouth point sits on that
    /// surface, centred on design row 13 and column 0.
    /// </summary>
    public static readonly Vector3 Mouth = new Vector3(HiX(4) + 1f, (LoY(13) + HiY(13)) / 2f, (LoZ(0) + HiZ(0)) / 2f);
    public static readonly Vector3 HandLeft = new Vector3(LoX(0), LoY(6), (LoZ(-7) + HiZ(-5)) / 2f);
}
