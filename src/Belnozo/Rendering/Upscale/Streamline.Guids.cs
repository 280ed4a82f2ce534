namespace Belnozo.Rendering.Upscale;

internal static partial class Streamline
{
    /// <summary>
    /// The present hooks the interposer hands back under manual hooking: the one run before the
    /// swap chain presents and the one after. Zero until they are resolved.
    /// </summary>
    private static unsafe delegate* unmanaged<nint, uint, uint, byte*, int> _hookPresent;
    private static unsafe delegate* unmanaged<nint, uint, uint, int> _hookAfterPresent;

    public unsafe partial struct StructType
    {
        /// <summary>A structure's GUID, written the way the headers spell it: 4 + 2 + 2 + 8.</summary>
        public static StructType Of(uint data1, ushort data2, ushort data3,
            byte d0, byte d1, byte d2, byte d3, byte d4, byte d5, byte d6, byte d7)
        {
            var type = new StructType { Data1 = data1, Data2 = data2, Data3 = data3 };
            type.Data4[0] = d0;
            type.Data4[1] = d1;
            type.Data4[2] = d2;
            type.Data4[3] = d3;
            type.Data4[4] = d4;
            type.Data4[5] = d5;
            type.Data4[6] = d6;
            type.Data4[7] = d7;
            return type;
        }
    }
}
