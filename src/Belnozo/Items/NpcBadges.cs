using System.Numerics;
using Belnozo.Rendering;

namespace Belnozo.Items;

/// <summary>
/// The badge a villager wears over his name, from what his type does: the deed for one who sells
/// land (where land is on offer), his shop's mark for a merchant, his craft's for a teacher, and
/// the board's notice for one who hands out work. Somebody who does none of these wears nothing.
/// </summary>
public static class NpcBadges
{
    public static Badge? For(NpcTypeBlueprint? type, string typeId, bool landOpen)
    {
        if (landOpen && LandDeeds.SoldBy(typeId)) return new Badge(Icon.Deed, BadgeKind.Merchant);
        if (type is { Merchant.Trades: true })
        {
            var shop = type.Merchant.Kind switch
            {
                MerchantKind.Weapons => Icon.Weapon,
                MerchantKind.Armour => Icon.Armour,
                MerchantKind.Ammo => Icon.Ammunition,
                MerchantKind.Assets => Icon.Furniture,
                MerchantKind.Vehicles => Icon.Vehicle,
                _ => Icon.Coin,
            };
            return new Badge(shop, BadgeKind.Merchant);
        }
        var teacher = Trainings.TeacherOf(typeId);
        if (teacher != Teacher.Nobody)
        {
            var craft = teacher switch
            {
                Teacher.Blacksmith => Icon.Forging,
                Teacher.Armorer => Icon.Armour,
                Teacher.Engineer => Icon.Vehicle,
                Teacher.Carpenter => Icon.Furniture,
                Teacher.Drafter => Icon.Piece,
                _ => Icon.Craft,
            };
            return new Badge(craft, BadgeKind.Teacher);
        }
        if (type is { Jobs.Count: > 0 }) return new Badge(Icon.Jobs, BadgeKind.Work);
        return null;
    }

    /// <summary>A badge's colour: gold for trade, blue for teaching, the paper's own for work.</summary>
    public static Vector4 Colour(BadgeKind kind) => kind switch
    {
        BadgeKind.Merchant => new Vector4(0.96f, 0.78f, 0.26f, 1f),
        BadgeKind.Teacher => new Vector4(0.45f, 0.72f, 0.98f, 1f),
        _ => new Vector4(0.95f, 0.91f, 0.8f, 1f),
    };
}
