namespace Belnozo.Online;

/// <summary>Where another angler's line is: out on the water, fighting a fish, landing a catch,
/// or being reeled in. Sent as a byte.</summary>
public enum AnglerState : byte
{
    Out = 0,
    Fighting = 1,
    Catch = 2,
    Unreeling = 3,
}
