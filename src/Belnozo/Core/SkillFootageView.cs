namespace Belnozo.Core;

using Belnozo.Rendering;

/// <summary>
/// A dialog-sized player for a skill's recorded footage.
/// </summary>
internal sealed class SkillFootageView : IDisposable
{
    private string _key = "";
    private FootagePlayer? _player;
    private UiPicture? _picture;
    private int _taken;

    /// <summary>Playback position 0..1, or 0 while frozen.</summary>
    public float Progress { get; private set; }

    /// <summary>
    /// Draws footage into the rect, cropped to fill it (never stretched).
    /// </summary>
    /// <param name="frozenAt">
    /// When set, shows that single moment instead of playing.
    /// </param>
    /// <returns><c>false</c> when no footage can be shown for the ability, so the caller can show its diagram instead.</returns>
    public bool Draw(UiRenderer ui, float x, float y, float w, float h, string ability, int tier, float? frozenAt)
    {
        string? path = SkillFootage.PathOf(ability, tier);
        if (path == null)
        {
            Stop();
            return false;
        }

        UiPicture? pic;
        if (frozenAt is float t)
        {
            // Frozen and playing modes never coexist: entering frozen mode releases the player and
            // its picture first.
            Stop();
            // Formatting to three decimals means times that differ by less than a millisecond
            // share one cached frame, so a slider nudge doesn't re-extract.
            string k = $"{path}@{t:0.000}";
            if (_frozen?.Key != k)
            {
                _frozen?.Pic?.Release();
                _frozen = (k, SkillFootage.FrameAt(path, t));
            }
            pic = _frozen.Value.Pic;
            if (pic == null) return false;
            Progress = 0;
        }
        else
        {
            // A player that ended normally is rebuilt so the clip loops; one that failed is kept,
            // so a broken clip isn't reopened every frame.
            if (_key != path || _player == null || (_player.Ended && !_player.Failed))
            {
                Stop();
                _key = path;
                _player = new FootagePlayer(path);
            }

            // Failed = couldn't decode → nothing to show, the caller falls back to the diagram.
            if (_player.Failed) return false;
            // Nothing new yet, keep what we have.
            if (!_player.TryTake(ref _picture, ref _taken)) return true;
            pic = _picture;
            Progress = _player.Progress;
            if (pic == null) return true;
        }

        // Source UVs that preserve aspect ratio: take the widest/tallest centred crop that matches the destination.
        float dstAspect = w / MathF.Max(1f, h), srcAspect = (float)pic.Width / pic.Height;
        float u0 = 0, u1 = 1, v0 = 0, v1 = 1;
        // Example: a 16:9 clip in a 4:3 rect gives f = 0.75, so u runs 0.125..0.875 and the sides
        // are cropped.
        if (srcAspect > dstAspect)
        {
            float f = dstAspect / srcAspect;
            u0 = (1 - f) * 0.5f; u1 = u0 + f;
        }
        else
        {
            float f = srcAspect / dstAspect;
            v0 = (1 - f) * 0.5f; v1 = v0 + f;
        }
        ui.Picture(x, y, w, h, pic, u0, v0, u1, v1, 1f);
        return true;
    }

    private void Stop()
    {
        _player?.Dispose();
        _player = null;
        _picture?.Release();
        _picture = null;
        _taken = 0;
        // Clearing the key forces a new player on the next playing Draw, even for the same path.
        _key = "";
    }

    public void Dispose()
    {
        Stop();
        _frozen?.Pic?.Release();
        _frozen = null;
    }

    // The one frozen frame (see Draw). Kept separate from _picture.
    private (string Key, UiPicture? Pic)? _frozen;
}
