namespace Belnozo.Animation;

/// <summary>
/// How a clip meets the pose beneath it: Replace owns the channels it writes, Add lays its
/// values on top.
/// </summary>
public enum BlendMode
{
    Replace,
    Add,
}
