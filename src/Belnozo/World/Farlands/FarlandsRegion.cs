/*
 * Two enums: a keep-or-void fate and a byte-sized refusal reason list.
 */
using System;
using Belnozo.World;

namespace Belnozo.World.Farlands;

public enum Fate { Keep, Void }

public enum SkyRefusal : byte
{
    None, NoLayer, NotLocated, TooNear, Void, OtherPlate, NotHost, Rim, Thin, Sunk, Low, Relief, Island, Copy
}
