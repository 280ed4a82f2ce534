using System.Numerics;

namespace Belnozo.Audio;

/// <summary>
/// Something that plays keyed looping sounds at world positions: a call with a handle starts
/// the loop or updates it, and the handle stops it.
/// </summary>
public interface ILoopSink
{
    void Loop(string handle, string name, Vector3 position, float volume, float pitch);

    void StopLoop(string handle);

    void StopAllLoops();
}
