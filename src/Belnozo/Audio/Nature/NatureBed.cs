namespace Belnozo.Audio.Nature;

/// <summary>
/// One continuous layer of the soundscape: wind in one kind of cover, a stream, crickets. A bed
/// writes its own stereo block at the nature rate; the stage owns how loud it is and where it lies.
/// </summary>
internal abstract class NatureBed
{
    /// <summary>
    /// Writes the next frames of both channels, replacing what the buffers held. Intensity, 0 to
    /// 1, is how strongly the bed sounds: a trickle or a torrent, a breath or a gale.
    /// </summary>
    public abstract void Render(float[] left, float[] right, int frames, float intensity);
}
