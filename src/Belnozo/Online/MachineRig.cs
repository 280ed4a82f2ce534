/*
 * Serializes a machine's rig: 15 mark values, a sail flag with mast and boom settings, and a
 * capped lantern list.
 */
using Belnozo.Core;
using LiteNetLib.Utils;

namespace Belnozo.Online;

public sealed class MachineRig
{
    public sbyte[] Marks = new sbyte[15];
    public bool HasSail;
    public sbyte MastX, MastY, MastZ;
    public byte MastHeight, BoomHeight, Boom, Cloth;
    public List<(sbyte X, sbyte Y, sbyte Z, byte Rank)> Lanterns = new();
    public bool TooMany { get; private set; }

    public const int MostLanterns = 8;

    // One lantern past the limit is sent so the reader can tell that there were too many.
    public void Write(NetDataWriter w)
    {
        int n = Math.Min(Lanterns.Count, MostLanterns + 1);
        // Exactly 15 marks always go out. A shorter array is padded with 0, and any extra values
        // are not sent.
        for (int i = 0; i < 15; i++) w.Put(i < Marks.Length ? Marks[i] : (sbyte)0);
        w.Put(HasSail);
        w.Put(MastX); w.Put(MastY); w.Put(MastZ);
        w.Put(MastHeight); w.Put(BoomHeight); w.Put(Boom); w.Put(Cloth);
        w.Put((byte)n);
        for (int i = 0; i < n; i++) { w.Put(Lanterns[i].X); w.Put(Lanterns[i].Y); w.Put(Lanterns[i].Z); w.Put(Lanterns[i].Rank); }
    }
    public static MachineRig Read(NetDataReader r)
    {
        var m = new MachineRig();
        for (int i = 0; i < 15; i++) m.Marks[i] = r.GetSByte();
        m.HasSail = r.GetBool();
        m.MastX = r.GetSByte(); m.MastY = r.GetSByte(); m.MastZ = r.GetSByte();
        m.MastHeight = r.GetByte(); m.BoomHeight = r.GetByte(); m.Boom = r.GetByte(); m.Cloth = r.GetByte();
        // All n lanterns are read so the reader stays aligned, but only the first 8 are kept. With
        // 9 on the wire, 8 are kept and TooMany becomes true.
        int n = r.GetByte();
        for (int i = 0; i < n; i++)
        {
            var lantern = (r.GetSByte(), r.GetSByte(), r.GetSByte(), r.GetByte());
            if (i < MostLanterns) m.Lanterns.Add(lantern);
        }
        m.TooMany = n > MostLanterns;
        return m;
    }
}
