using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// The forge's answer to whether the open design can carry a weapon, and whether an arm joint leaves
/// part of an arm on the body. Asked again only when the design's fingerprint moves: its blocks and
/// their materials, its marks, its joints and its canvas.
/// </summary>
public struct HoldRuleCache
{
    private string? _fingerprint;
    private string? _reason;

    public bool CanHold { get; private set; }
    public bool ArmCut { get; private set; }
    public string Reason => _reason ?? "";

    /// <summary>Everything the answer rests on, as text.</summary>
    public static string Fingerprint(MobDesign design)
    {
        var text = new System.Text.StringBuilder();
        text.Append(design.Detail).Append('|').Append(design.IsNpc).Append('|');
        foreach (var ((x, y, s), material) in design.Cells.OrderBy(c => c.Key))
            text.Append(x).Append(',').Append(y).Append(',').Append(s).Append(',').Append((int)material).Append(';');
        text.Append('|');
        foreach (var (x, y, s) in design.Hands) text.Append(x).Append(',').Append(y).Append(',').Append(s).Append(';');
        text.Append('|');
        foreach (var j in design.Joints)
            text.Append((int)j.Kind).Append(',').Append(j.X).Append(',').Append(j.Y).Append(',').Append(j.S)
                .Append(',').Append(j.X2).Append(',').Append(j.Y2).Append(';');
        return System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text.ToString())));
    }

    /// <summary>Asks again where the design has moved since last time.</summary>
    public void Refresh(MobDesign design)
    {
        string now = Fingerprint(design);
        if (now == _fingerprint) return;
        _fingerprint = now;
        var print = design.ToBlueprint("", new MobBlueprint(), false);
        CanHold = MobArms.CanHoldWeapon(print);
        _reason = MobArms.RefusalReason(print);
        ArmCut = MobParts.ArmsCutDownTheirLength(MobParts.Split(print), design.Detail).Count > 0;
    }
}
