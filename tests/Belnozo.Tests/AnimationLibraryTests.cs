/*
 * Loads every clip in the content animations folder through the static AnimationLibrary. It checks
 * that no load errors are kept and that each named clip can be found. It then parses one clip
 * whose weapon key is out of range and expects Parse to return null and add that exact error.
 */
using Belnozo.Animation;
using Xunit;

namespace Belnozo.Tests;

/// <summary>The clips in content/animations, as the game loads them at boot.</summary>
public class AnimationLibraryTests
{
    /// <summary>
    /// The caller-supplied path of this source file leads two folders up to content, so the result
    /// does not depend on the working directory.
    /// </summary>
    private static string Content([System.Runtime.CompilerServices.CallerFilePath] string here = "")
        => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "content"));

    [Fact]
    public void ShippedClipsLoadWithoutErrorsAndABadOneIsRefused()
    {
        AnimationLibrary.Load(Path.Combine(Content(), "animations"));
        Assert.Empty(AnimationLibrary.LastErrors);
        foreach (var id in new[] { "jump", "land", "leap", "whirlwind", "chains", "boulderheave", "groundslam", "fissure", "summonkin" })
            Assert.NotNull(AnimationLibrary.TryGet(id));

        var errors = new List<string>();
        var clip = AnimationLibrary.Parse(
            "{\"id\":\"x\",\"duration\":1,\"tracks\":{\"weapon\":[{\"t\":0,\"v\":3}]}}", "x", _ => false, errors);
        Assert.Null(clip);
        Assert.Contains("channel \"weapon\" key 1: \"v\" must be within -1.57..1.57 (the blade's angle above the ground)", errors);
    }
}
