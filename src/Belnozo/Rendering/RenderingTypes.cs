/*
 * Rendering contracts and codes: GPU pass ids, small interfaces over depth state, GPU timing
 * queries and float uniforms, and enums for icons, vehicle kinds and vehicle spin.
 */
namespace Belnozo.Rendering;

public enum GpuPass
{
    Shadow = 0,
    WorldOpaque = 1,
    WorldTranslucent = 2,
    Entities = 3,
    SkyCloudsWeather = 4,
    Ao = 5,
    PostResolve = 6,
    Ui = 7,
    Foliage = 8,
}

/// <summary>
/// Three depth settings behind one interface: a zero-to-one clip range or not, a greater-or-equal
/// test or not, and the clear value.
/// </summary>
public interface IDepthGl
{
    void ClipControl(bool zeroToOne);
    void DepthFunc(bool greaterEqual);
    void ClearDepth(double value);
}

/// <summary>
/// Queries are uint handles got from Create and given back to Delete; ReadNanoseconds returns the
/// timing as a long.
/// </summary>
public interface IGpuQueryBackend
{
    uint Create();
    void Begin(uint query);
    void End();
    bool IsAvailable(uint query);
    long ReadNanoseconds(uint query);
    void Delete(uint query);
    void Fence();
}

public interface IUniformSink
{
    void SetFloat(string name, float value);
}

/// <summary>
/// Icons are numbered without gaps from Bag at 0 to At at 48, forty-nine in all.
/// </summary>
public enum Icon
{
    Bag = 0,
    Map = 1,
    Character = 2,
    Jobs = 3,
    Weapon = 4,
    Armour = 5,
    Material = 6,
    Ammunition = 7,
    Coin = 8,
    Furniture = 9,
    Vehicle = 10,
    Health = 11,
    Stamina = 12,
    Damage = 13,
    Forging = 14,
    Harvesting = 15,
    Cooking = 16,
    Fishing = 17,
    Farming = 18,
    Smithing = 19,
    Craft = 20,
    Salvage = 21,
    Drop = 22,
    Sort = 23,
    Equip = 24,
    Close = 25,
    Cull = 26,
    Ruin = 27,
    Post = 28,
    Meat = 29,
    Journal = 30,
    Trophy = 31,
    Block = 32,
    Quarter = 33,
    Carve = 34,
    Paint = 35,
    Piece = 36,
    Door = 37,
    Floor = 38,
    Undo = 39,
    Redo = 40,
    Sign = 41,
    Lantern = 42,
    Shield = 43,
    People = 44,
    Deed = 45,
    Pillar = 46,
    Boss = 47,
    At = 48,
}

public enum VehicleKind
{
    Car = 0,
    Balloon = 1,
    Plane = 2,
    Boat = 3,
}

public enum VehicleSpin
{
    None = 0,
    Roll = 1,
    Whirl = 2,
}
