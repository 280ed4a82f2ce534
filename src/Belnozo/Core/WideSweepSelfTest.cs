using Belnozo.Entities;

namespace Belnozo.Core;

/// <summary>
/// Checks of the wide sweeps: a sweep touches what its arc crosses, widened by its padding and the
/// body's width, and a spin's arc goes all the way round; every spin blow of every set turns the
/// body once round, passing every pocket turn: the quarter, half and three-quarter turns, where
/// the body faces aside or away from what it swings at.
/// </summary>
public static class WideSweepSelfTest
{
    /// <summary>The shares of a spin's full turn where the body faces aside or away.</summary>
    internal static readonly float[] PocketTurns = { 0.25f, 0.5f, 0.75f };

    // Samples along a blow's progress.
    private const int Steps = 240;

    public static int Run()
    {
        int bad = 0;
        bad += Check("a sweep's contact is the twist about its arc, padded; a thrust's and a chop's are narrow cones", SweepsTwist);
        bad += Check("a sweep touches a body its arc crosses and misses one behind it, and nothing out of reach", SweepTouches);
        bad += Check("an arc of a full turn touches a body on every bearing", FullTurnTouchesAll);
        bad += Check("every spin blow of every set turns the body once round, passing every pocket turn", SpinsPassPockets);
        return bad;
    }

    private static IEnumerable<(SwingSet Set, int Blow, BlowDef Def)> EveryBlow()
    {
        foreach (SwingSet set in Enum.GetValues<SwingSet>())
        {
            BlowDef[] table = SwingContact.Table(set);
            for (int blow = 0; blow < table.Length; blow++)
                yield return (set, blow, table[blow]);
        }
    }

    private static bool SweepsTwist()
    {
        CombatConfig tuning = CombatTuning.Current;
        int sweeps = 0;
        foreach (var (set, blow, def) in EveryBlow())
        {
            BlowContact contact = SwingContact.ContactOf(set, blow, tuning);
            bool cone = def.Style is SwingStyle.Stab or SwingStyle.Overhead;
            if (!cone) sweeps++;
            bool right = cone
                ? contact.Kind != ContactKind.Twist && contact.HalfArc == tuning.StabContactHalfArc
                : contact.Kind == ContactKind.Twist && contact.HalfArc == tuning.SweepContactPadding;
            if (!right || contact.From > contact.To)
            {
                Console.WriteLine($"    {set} {def.Name} ({def.Style}) touches as {contact.Kind} with a half arc of {contact.HalfArc:0.000} from {contact.From:0.00} to {contact.To:0.00}");
                return false;
            }
        }
        if (sweeps > 0) return true;
        Console.WriteLine("    no set has a sweeping blow, so nothing was measured");
        return false;
    }

    private static bool SweepTouches()
    {
        CombatConfig tuning = CombatTuning.Current;
        var contact = new BlowContact(ContactKind.Twist, 0f, 1f, 0.1f);
        // The blade turns from straight ahead to half a radian left: a body a quarter radian right
        // of the blade's yaw is a quarter radian to the left of the facing.
        bool crossed = SwingContact.Touches(contact, 0f, 0.5f, 1f, 1.5f, 2f, -0.25f, 0.05f, tuning);
        bool behind = SwingContact.Touches(contact, 0f, 0.5f, 1f, 1.5f, 2f, MathF.PI, 0.05f, tuning);
        bool far = SwingContact.Touches(contact, 0f, 0.5f, 1f, 2.5f, 2f, -0.25f, 0.05f, tuning);
        // Just past the arc's end, the padding and the body's width still reach it.
        bool padded = SwingContact.Touches(contact, 0f, 0.5f, 1f, 1.5f, 2f, -0.6f, 0.05f, tuning);
        if (crossed && !behind && !far && padded) return true;
        Console.WriteLine($"    crossed {crossed}, behind {behind}, out of reach {far}, just past the arc {padded}");
        return false;
    }

    private static bool FullTurnTouchesAll()
    {
        CombatConfig tuning = CombatTuning.Current;
        var contact = new BlowContact(ContactKind.Twist, 0f, 1f, 0f);
        for (int i = 0; i < 72; i++)
        {
            float lateral = -MathF.PI + i * MathF.Tau / 72f;
            if (!SwingContact.Touches(contact, 0.3f, 0.3f + MathF.Tau, 1f, 1f, 2f, lateral, 0f, tuning))
            {
                Console.WriteLine($"    a full turn's arc misses a body at {lateral:0.00} rad");
                return false;
            }
        }
        return true;
    }

    private static bool SpinsPassPockets()
    {
        CombatConfig tuning = CombatTuning.Current;
        int spins = 0;
        foreach (var (set, blow, def) in EveryBlow())
        {
            if (!def.Spins) continue;
            spins++;
            float start = SwingContact.Sample(set, blow, 0f, default, 0f, tuning).Turn;
            float end = SwingContact.Sample(set, blow, 1f, default, 0f, tuning).Turn;
            if (MathF.Abs(end - start) < 1.5f * MathF.PI)
            {
                Console.WriteLine($"    {set} {def.Name} turns the body {MathF.Abs(end - start):0.00} rad from its start to its end - not once round");
                return false;
            }
            int next = 0;
            for (int i = 0; i <= Steps && next < PocketTurns.Length; i++)
            {
                float p = i / (float)Steps;
                float share = MathF.Abs(SwingContact.Sample(set, blow, p, default, 0f, tuning).Turn - start) / MathF.Tau;
                while (next < PocketTurns.Length && share >= PocketTurns[next]) next++;
            }
            if (next < PocketTurns.Length)
            {
                Console.WriteLine($"    {set} {def.Name} never reaches the pocket turn {PocketTurns[next]:0.00}");
                return false;
            }
        }
        if (spins > 0) return true;
        Console.WriteLine("    no set has a spin blow, so nothing was measured");
        return false;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool pass;
        // An exception counts as one failure, so a throwing check does not stop the checks after it.
        try { pass = test(); }
        catch (Exception e) { Console.WriteLine($"  ERROR  {name}: {e}"); return 1; }
        Console.WriteLine("  " + (pass ? "pass" : "FAIL") + "  " + name);
        return pass ? 0 : 1;
    }
}
