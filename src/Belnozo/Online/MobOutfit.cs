using LiteNetLib.Utils;
using System.Text.Json;
using Belnozo.Core;
using Belnozo.Items;

namespace Belnozo.Online;

/// <summary>One slot's worth of a creature's gear on the wire: an item the shared library holds goes
/// down only as its id; anything else rides <see cref="Item.Packed"/> as the same JSON a save
/// holds.</summary>
public static class MobOutfit
{
    /// <summary>
    /// An item goes down as its id alone only when the library's entry for that id is this very
    /// instance; an edited copy with the same id is packed whole, so its changes survive the trip.
    /// </summary>
    public static Item Encode(EquipSlot slot, ItemDefinition item, ItemDatabase library)
    {
        bool listed = ReferenceEquals(library.Find(item.Id), item);
        return new((byte)slot, item.Id,
            listed ? [] : NetProtocol.Pack(JsonSerializer.Serialize(item, SaveSystem.JsonOptions)));
    }

    public static ItemDefinition? Decode(Item wire, ItemDatabase library)
    {
        // An empty payload means the item was sent by id; an id the library lacks yields null.
        if (wire.Packed.Length == 0) return library.Find(wire.Id);
        try
        {
            // Bad JSON returns null instead of throwing. A bad Brotli stream or an over-cap
            // payload from Unpack is not caught here and reaches the caller.
            var item = JsonSerializer.Deserialize<ItemDefinition>(
                NetProtocol.Unpack(wire.Packed), SaveSystem.JsonOptions);
            if (item is null) return null;
            // A freshly deserialized item is refreshed and resolved before use, as in
            // MobMessages.UnpackItem.
            ItemDatabase.RefreshDrawn(item);
            item.Resolve();
            return item;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public readonly record struct Item(byte Slot, string Id, byte[] Packed)
    {
        public void Write(NetDataWriter w)
        {
            w.Put(Slot);
            // A null id or payload goes out empty, so the reader sees the library path with an
            // empty id.
            w.Put(Id ?? "");
            w.PutBlob(Packed ?? []);
        }

        public static Item Read(NetDataReader r) => new(r.GetByte(), r.GetString(), r.GetBlob());
    }
}
