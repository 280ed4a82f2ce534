using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.Core.Intro;
using Belnozo.Core.WorldBoss;
using Belnozo.Online;

namespace Belnozo.Core;

// The weather online follows the server.
public sealed partial class Game
{
    #region the weather the server says

    /// <summary>
    /// Turn on the online mirror of the weather: online the weather follows the
    /// server. See <see cref="OnlineWeatherMirror"/>.
    /// </summary>
    private void BeginOnlineWeather()
    {
        // This follows Online, so an offline game leaves the weather its own.
        _weather.FollowsServer = Online;
        _onlineSky.Begin();
    }

    /// <summary>
    /// Whether the sky is in a script's hand this frame: the story phase, the intro
    /// holding the clock, or a mirrored dungeon.
    /// </summary>
    private bool SkyIsScripted => InStoryPhase || IntroHoldsTheClock || _dungeons.Mirror;

    /// <summary>One frame of the mirror, once the world has started and the weather follows the server.</summary>
    private void TickOnlineWeather(OnlineSession session, float dt)
    {
        if (!_worldStarted || !_weather.FollowsServer)
        {
            return;
        }
        // The sky show is built on first use and reused after.
        _onlineSky.Tick(session, _weather, _player.Position, _camera.Position, SkyIsScripted, dt, _skyShow ??= new SkyShow(this));
    }

    #endregion

    private sealed class SkyShow(Game game) : OnlineSky.IShow
    {
        public void Struck()
        {
            CombatPresent.Hurt(HurtKind.Hurt);
            // A shock shows on screen, and the player takes the blow as one sent by the server.
            game._player.FeelBlowFromServer(HurtKind.Hurt);
        }

        public void Seared(bool hiss)
        {
            // Reads the current tuning on each sting, so changes made while the storm runs take
            // effect.
            var cfg = WeatherTuning.Current;
            game._player.Sting(cfg.AcidStingFlash);
            // The hiss plays only when asked for, scaled by the weather volume with a little pitch
            // variation.
            if (hiss) Sfx.PlayVaried("acid_hiss", HowlNoseUp * cfg.WeatherVolume, 0.08f);
        }

        public void Caught() => game.Told("CAUGHT BY THE STORM");
    }
}
