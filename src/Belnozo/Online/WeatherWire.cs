using System;
using System.Collections.Generic;
using Belnozo.Core;
using Belnozo.World;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>The weather messages: the day's weather around a place, the funnels in sight,
/// lightning strikes, and weather effects for one player.</summary>
public static class WxMsg
{
    public const Msg State = Msg.WxState; public const Msg Funnel = Msg.WxFunnels;
    public const Msg Strike = Msg.WxStrike; public const Msg Effect = Msg.WxEffect;
    /// <summary>
    /// Handles covers every byte from WxState through 249.
    /// </summary>
    public const byte First = (byte)State, Last = 249;

    /// <summary>The most funnels one <see cref="Funnel"/> message carries.</summary>
    public const int MaxFunnels = 4;

    public const float FunnelSightMetres = 1500f;

    public const float StrikeSightMetres = 700f;

    public const int StrikesPerSecond = 4;

    public static bool Handles(Msg msg) => (byte)msg is >= First and <= Last;

    public static bool ForClient(Msg msg) => msg is Msg.WxState or Msg.WxFunnels or Msg.WxStrike or Msg.WxEffect;
}

/// <summary>One place's day, as the client needs it: what is falling, how hard, and how
/// many more seconds of it the host sees.</summary>
public struct WxSky
{
    public WeatherReport Report;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)Report.Kind);
        // Intensity and strength each travel as one byte in the unit range, losing fine detail.
        w.Put(NetQuant.Unit(Report.Intensity));
        w.Put(NetQuant.Unit(Report.Strength));
        // Seconds, to the nearest, clamped to what a ushort holds.
        w.Put((ushort)Math.Clamp(float.IsFinite(Report.Remaining) ? MathF.Round(Report.Remaining) : 0f, 0, ushort.MaxValue));
        w.Put(Report.Summoned);
    }

    public static WxSky Read(NetDataReader r)
    {
        byte kind = r.GetByte();
        float intensity = NetQuant.Unit(r.GetByte()), strength = NetQuant.Unit(r.GetByte());
        // Remaining comes back as whole seconds, from 0 to 65535.
        float remaining = r.GetUShort();
        bool summoned = r.GetBool();

        // An unknown or zero kind reads as clear weather.
        if (!Enum.IsDefined(typeof(WeatherKind), (WeatherKind)kind) || kind == 0)
            return new() { Report = WeatherReport.Clear };

        // Intensity is lifted to at least 0.2 on reading, so any weather that is not clear is
        // never sent as invisible.
        return new() { Report = new((WeatherKind)kind, Math.Clamp(intensity, 0.2f, 1f), strength, remaining, summoned) };
    }
}

/// <summary>A place and the cells around it, each with its own day.</summary>
public struct WxState
{
    public WeatherCell Home;
    public WxSky Here;
    /// <summary><see cref="WeatherCell.Around"/>'s order, so a sender and a reader never disagree.</summary>
    public WxSky[] Around;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)WxMsg.State);
        w.Put(Home.X); w.Put(Home.Z);
        Here.Write(w);
        // Missing or short Around arrays are padded with default skies so the reader always finds
        // a full set; a default sky has kind zero and reads back as clear.
        for (int i = 0; i < WeatherCell.Around.Length; i++) (Around != null && i < Around.Length ? Around[i] : default).Write(w);
    }

    public static WxState Read(NetDataReader r)
    {
        var home = new WeatherCell(r.GetInt(), r.GetInt());
        var here = WxSky.Read(r);
        var around = new WxSky[WeatherCell.Around.Length];
        // The reader expects exactly as many neighbours as WeatherCell.Around holds, so both ends
        // must agree on that length.
        for (int i = 0; i < around.Length; i++) around[i] = WxSky.Read(r);
        return new() { Home = home, Here = here, Around = around };
    }

    /// <summary>The report for <paramref name="cell"/>: the centre, or one of
    /// <see cref="WeatherCell.Around"/>. Null for a cell this packet did not send.</summary>
    public readonly WeatherReport? For(WeatherCell cell)
    {
        if (cell == Home) return Here.Report;
        // A negative index means the cell is neither the centre nor a neighbour.
        int i = cell.IndexFrom(Home);
        return i >= 0 && Around != null && i < Around.Length ? Around[i].Report : null;
    }
}

/// <summary>The funnels in sight, in host coordinates. Bounded by <see cref="WxMsg.MaxFunnels"/>.</summary>
public struct WxFunnels
{
    public List<FunnelReport> Funnels;                 // null = nothing in sight

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)WxMsg.Funnel);
        int n = Math.Min(Funnels?.Count ?? 0, WxMsg.MaxFunnels);
        w.Put((byte)n);
        for (int i = 0; i < n; i++)
        {
            var f = Funnels![i];
            w.Put(f.Cell.X); w.Put(f.Cell.Z);
            w.Put(f.X); w.Put(f.Z);
            w.Put(f.GroundY); w.Put(f.Heading); w.Put(f.Spin); w.Put(f.Age); w.Put(f.Life);
            w.Put(NetQuant.Unit(f.Strength));
        }
    }

    public static WxFunnels Read(NetDataReader r)
    {
        // At most MaxFunnels are read, whatever count was sent.
        int n = Math.Min((int)r.GetByte(), WxMsg.MaxFunnels);
        var list = new List<FunnelReport>(n);
        for (int i = 0; i < n; i++)
        {
            var cell = new WeatherCell(r.GetInt(), r.GetInt());
            float fx = r.GetFloat(), fz = r.GetFloat(), gy = r.GetFloat(), heading = r.GetFloat(),
                spin = r.GetFloat(), age = r.GetFloat(), life = r.GetFloat();
            // All fields are read before the finite check, so skipping a bad funnel keeps the
            // reader aligned with the next.
            float strength = NetQuant.Unit(r.GetByte());
            if (!(float.IsFinite(fx) && float.IsFinite(fz) && float.IsFinite(gy) && float.IsFinite(heading)
                && float.IsFinite(spin) && float.IsFinite(age) && float.IsFinite(life))) continue;
            list.Add(new(cell, fx, fz, gy, heading, spin, age, life, strength));
        }
        // Reading yields an empty list, not null, when nothing is in sight.
        return new() { Funnels = list };
    }
}

/// <summary>One lightning flash: where the stroke meets the ground, and the seed that
/// shapes it.</summary>
public struct WxStrike
{
    public System.Numerics.Vector3 Foot;
    public int Seed;

    public readonly void Write(NetDataWriter w) { w.Put((byte)WxMsg.Strike); NetVectors.PutVector(w, Foot); w.Put(Seed); }

    public static WxStrike Read(NetDataReader r) => new() { Foot = NetVectors.GetVector(r), Seed = r.GetInt() };
}

/// <summary>One weather effect, sent to the player it belongs to.</summary>
public struct WxEffect
{
    public WeatherEffectKind Kind;
    public float Amount;

    public readonly void Write(NetDataWriter w) { w.Put((byte)WxMsg.Effect); w.Put((byte)Kind); w.Put(Amount); }

    public static WxEffect Read(NetDataReader r)
    {
        byte kind = r.GetByte();
        float amount = r.GetFloat();
        return new()
        {
            // An unknown (or future) value reads as zero rather than as something the
            // client then acts on.
            Kind = Enum.IsDefined(typeof(WeatherEffectKind), (WeatherEffectKind)kind) ? (WeatherEffectKind)kind : 0,
            Amount = float.IsFinite(amount) ? amount : 0f,
        };
    }
}
