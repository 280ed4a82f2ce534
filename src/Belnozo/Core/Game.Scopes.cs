/*
 * Small helper objects hold the locals that a frame's render passes, the footage setup, the
 * homestead moves and the ground markings need, so their methods can be handed out as delegates.
 * Render scopes chain together: FarCountryScope reaches the game through its WorldPassScope, which
 * reaches it through a shared FrameScope holding the frame's light, ambient and haze. The footage
 * scopes each read a tier row or distance and place foes through a shared FootageCast. The eur
 * sequence steps through HsScript one wait at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Belnozo.World.Lod;
using Belnozo.Entities;
using Silk.NET.Input;
using Silk.NET.OpenGL;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    private sealed class FrameScope
    {
        public Game game;
        public Vector3 light;
        public Vector3 ambientSky;
        public Vector3 ambientGround;
        public Vector3 haze;

        /// <summary>
        /// Drops the queued pending move without running it.
        /// </summary>
        internal void ClearPendingMove()
        {
            game._pendingMove = null;
        }

        /// <summary>
        /// The action is taken and the field cleared before it runs, so it runs at most once and
        /// any new scrap move it queues is kept.
        /// </summary>
        internal void RunScrapMove()
        {
            Action action = game._scrapMove;
            game._scrapMove = null;
            if (action != null)
            {
                game.GuardedUnsaved(action);
            }
        }

        internal void ClearScrapMove()
        {
            game._scrapMove = null;
        }
    }

    private sealed class WorldPassScope
    {
        public GraphicsConfig graphics;
        public FogFrame fog;
        public bool hdWater;
        public FrameScope frame;

        internal void BindGround(ShaderProgram program)
        {
            frame.game.BindWorldUniforms(program, graphics, fog, frame.light, frame.ambientSky, frame.ambientGround, frame.haze);
        }

        internal void BindFlora(ShaderProgram program)
        {
            frame.game.BindWorldUniforms(program, graphics, fog, frame.light, frame.ambientSky, frame.ambientGround, frame.haze);
        }

        /// <summary>
        /// Switches the GPU timer to Foliage around the flora draw and back to WorldOpaque
        /// afterwards, so later opaque work is timed under WorldOpaque; both timer calls are
        /// skipped when _gpuTimer is null.
        /// </summary>
        internal void DrawFlora()
        {
            HitchLog.Lap("terrain opaque");
            frame.game._gpuTimer?.Begin(GpuPass.Foliage);
            frame.game._flora.DrawMain(BindFlora);
            frame.game._gpuTimer?.Begin(GpuPass.WorldOpaque);
            HitchLog.Lap("flora draw");
        }
    }

    private sealed class FarCountryScope
    {
        public LodField field;
        public float crossfade;
        public WorldPassScope pass;

        /// <summary>
        /// BeginFrame comes first, then pending uploads capped by LodUploadBytesPerFrame, then the
        /// ground draw; the far water draw happens here only when hdWater is false.
        /// </summary>
        internal void DrawFarCountry()
        {
            HitchLog.Lap("before far country");
            pass.frame.game._lodRenderer.BeginFrame();
            pass.frame.game._lodRenderer.UploadPending(field, pass.frame.game._elapsed, GraphicsTuning.Current.LodUploadBytesPerFrame);
            HitchLog.Lap("far country uploads");
            pass.frame.game._lodRenderer.DrawGround(field, pass.frame.game._world, pass.frame.game._camera, pass.BindGround, pass.frame.game._shader, pass.frame.game._elapsed, crossfade);
            if (!pass.hdWater)
            {
                pass.frame.game._lodRenderer.DrawWater(field, pass.frame.game._world, pass.frame.game._camera, pass.BindGround, pass.frame.game._shader, pass.frame.game._elapsed, crossfade, false, false);
            }
            HitchLog.Lap("far country draw");
        }
    }

    private sealed class GuardScope
    {
        public IForgeTab guarded;
        public FrameScope frame;

        /// <summary>
        /// The pending move runs only if TrySaveWork reports success; otherwise the tab stays put.
        /// </summary>
        internal void SaveAndMove()
        {
            if (guarded.TrySaveWork())
            {
                frame.game.GoToPendingMove();
            }
        }

        /// <summary>
        /// Unlike SaveAndMove, the move always follows, because the work is thrown away first.
        /// </summary>
        internal void DiscardAndMove()
        {
            guarded.DiscardWork();
            frame.game.GoToPendingMove();
        }
    }

    private sealed class WaterScope
    {
        public Game game;
        public GraphicsConfig graphics;
        public FogFrame fog;
        public Vector3 light;
        public Vector3 ambientSky;
        public Vector3 ambientGround;
        public Vector3 haze;
        public WaterRenderer water;
        public WaterRenderer.Frame frame;

        /// <summary>
        /// World uniforms are bound before the water's own, and the frame is passed by read-only
        /// reference.
        /// </summary>
        internal void BindWater(ShaderProgram program)
        {
            game.BindWorldUniforms(program, graphics, fog, light, ambientSky, ambientGround, haze);
            water.Bind(program, in frame, graphics);
        }
    }

    private sealed class CellSpanScope
    {
        public List<AssetCellData> cells;
        public bool alongZ;
        public int lo;
        public int hi;

        /// <summary>
        /// Returns the highest Y among cells within 2 of the span's low end (lo) or high end (hi),
        /// measured on Z when alongZ is set and on X otherwise; with lo 10 and low true, any cell
        /// with X up to 12 counts. If no cell matches, the result is 0.
        /// </summary>
        internal int TopAtEnd(bool low)
        {
            return cells
                .Where(c => low ? (alongZ ? c.Z : c.X) <= lo + 2 : (alongZ ? c.Z : c.X) >= hi - 2)
                .Select(c => c.Y)
                .DefaultIfEmpty(0)
                .Max();
        }
    }

    private sealed class GroundInkScope
    {
        public float y;
        public Matrix4x4 vp;
        public int width;
        public int height;
        public Game game;
        public Vector4 ink;
        public Vector2 dir;
        public Vector2 side;
        public Vector2 mid;

        /// <summary>
        /// Maps a ground-plane point (X, Z) to 3D at the scope's fixed height y.
        /// </summary>
        internal Vector3 AtGround(Vector2 p)
        {
            return new Vector3(p.X, y, p.Y);
        }

        internal bool ToScreen(Vector2 p, out Vector2 s)
        {
            return Game.OnScreen(AtGround(p), vp, width, height, out s);
        }

        /// <summary>
        /// Draws only if all three corners project on screen; the last corner is passed twice to
        /// fill the four-point polygon call.
        /// </summary>
        internal void Triangle(Vector2 a, Vector2 b, Vector2 c)
        {
            if (ToScreen(a, out var sa) && ToScreen(b, out var sb) && ToScreen(c, out var sc))
            {
                game._ui.Polygon(sa, sb, sc, sc, ink);
            }
        }

        /// <summary>
        /// Drawn only when all four corners project on screen.
        /// </summary>
        internal void Quad(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            if (ToScreen(a, out var sa) && ToScreen(b, out var sb) && ToScreen(c, out var sc) && ToScreen(d, out var sd))
            {
                game._ui.Polygon(sa, sb, sc, sd, ink);
            }
        }

        /// <summary>
        /// Builds the ellipse as a fan of slices triangles from the centre, with radius along on
        /// dir and across on side; a slice with any corner off screen is dropped, and slices of 0
        /// draws nothing.
        /// </summary>
        internal void Ellipse(Vector2 centre, float along, float across, int slices = 18)
        {
            for (int i = 0; i < slices; i++)
            {
                float a = (float)i / slices * MathF.PI * 2f;
                float b = (float)(i + 1) / slices * MathF.PI * 2f;
                Vector2 pa = centre + dir * (MathF.Cos(a) * along) + side * (MathF.Sin(a) * across);
                Vector2 v = centre + dir * (MathF.Cos(b) * along) + side * (MathF.Sin(b) * across);
                Triangle(centre, pa, v);
            }
        }

        /// <summary>
        /// Thickness is in ground units, scaled by PixelsPer at mid into pixels, and never thinner
        /// than IsleJumpSnap.
        /// </summary>
        internal void Stroke(Vector2 from, Vector2 to, float thickness)
        {
            if (ToScreen(from, out var a) && ToScreen(to, out var b))
            {
                float ppm = Game.PixelsPer(AtGround(mid), vp, width, height);
                game._ui.Line(a, b, MathF.Max(IsleJumpSnap, thickness * ppm), ink);
            }
        }
    }

    #region For footage

    private sealed class FootageCast
    {
        public FootageScene scene;
        public Game game;
        public string id;

        /// <summary>
        /// Queues a beat at time at that casts this ability, first calling LetGo when letGo is
        /// true.
        /// </summary>
        internal void CastAt(float at, bool letGo = true)
        {
            CastBeat beat = new CastBeat();
            beat.footage = this;
            beat.letGo = letGo;
            Action fire = beat.Fire;
            scene.Beats.Add((at, fire));
        }

        /// <summary>
        /// Seven foes at first arguments -48 to 48 in steps of 16, all with 6.2 as the second
        /// argument.
        /// </summary>
        internal void SpawnFan()
        {
            float[] bat = [-48f, -32f, -16f, 0f, 16f, 32f, 48f];
            int strays = bat.Length;
            for (int i = 0; i < strays; i++)
            {
                game.FoeAt(bat[i], 6.2f, ordinary: true, quiet: true);
            }
        }

        internal void CastAbility()
        {
            game.Cast(id);
        }

        /// <summary>
        /// The nearer ordinary foe keeps its aim fixed, and the farther one gets a cooldown of 1000
        /// so it does not use its ability.
        /// </summary>
        internal void SpawnTarget()
        {
            game.Foe(6.2f, 0f, ordinary: true, quiet: true).FreezeAim = true;
            game.Foe(9f, 0f, ordinary: false, quiet: false).AbilityCooldown = 1000f;
        }

        /// <summary>
        /// Each pair is stored as (across, along) but Foe takes along first, so the items are
        /// swapped when passed.
        /// </summary>
        internal void SpawnSpread()
        {
            (float, float)[] foes =
            [
                (-2.5f, 3.2f), (2.4f, 4.6f), (-5.5f, 7f), (5f, 8.5f),
                (0f, 10.5f), (-8f, 12f), (8.5f, 13.5f), (0f, 16f)
            ];
            int j = 0;
            while (j < foes.Length)
            {
                (float, float) foe = foes[j];
                float across = foe.Item1;
                float along = foe.Item2;
                game.Foe(along, across, ordinary: false, quiet: false);
                j++;
            }
        }

        /// <summary>
        /// Twelve foes: six at 2.7 with first arguments 30, 90 up to 330, and six at 4 with 0, 60
        /// up to 300.
        /// </summary>
        internal void SpawnRings()
        {
            for (int i = 0; i < 6; i++)
            {
                game.FoeAt(30f + i * 60f, 2.7f, ordinary: true, quiet: true);
                game.FoeAt(0 + i * 60f, 4f, ordinary: true, quiet: true);
            }
        }

        internal void HoldForward()
        {
            game._fKeys?.Hold(Key.W, on: true);
        }

        internal void ReleaseForward()
        {
            game._fKeys?.Hold(Key.W, on: false);
        }

        internal void SpawnClose()
        {
            game.Foe(3.8f, 0f, ordinary: true, quiet: true).Poison();
            game.Foe(3.6f, -1.2f, ordinary: true, quiet: true).Poison();
        }

        internal void HoldAim()
        {
            game._fMouse?.Hold(MouseButton.Left, on: true);
        }

        /// <summary>
        /// Turns the static GodMode off, sets health to MaxHealth times WorldBossNameUnder, and
        /// adds poison, burning and a slow of strength WorldBossNameUnder, each with 40 as the last
        /// argument.
        /// </summary>
        internal void Afflict()
        {
            Player.GodMode = false;
            game._player.SetHealthFromServer(game._player.MaxHealth * WorldBossNameUnder);
            game._player.AddStatus(StatusKind.Poisoned, 1f, 40f);
            game._player.AddStatus(StatusKind.Burning, 1f, 40f);
            game._player.AddStatus(StatusKind.Slowed, WorldBossNameUnder, 40f);
        }

        /// <summary>
        /// Heals only the shortfall below MaxHealth times SharkDiveShare; health already above that
        /// share is left as is.
        /// </summary>
        internal void TopUp(float elapsed)
        {
            float full = game._player.MaxHealth * SharkDiveShare;
            if (game._player.Health < full)
            {
                game._player.Heal(full - game._player.Health);
            }
        }

        internal void HoldForwardAgain()
        {
            game._fKeys?.Hold(Key.W, on: true);
        }

        internal void ReleaseForwardAgain()
        {
            game._fKeys?.Hold(Key.W, on: false);
        }
    }

    private sealed class CastBeat
    {
        public bool letGo;
        public FootageCast footage;

        /// <summary>
        /// LetGo, when asked for, must come before Cast so the cast starts from released input.
        /// </summary>
        internal void Fire()
        {
            if (letGo)
            {
                footage.game.LetGo();
            }
            footage.game.Cast(footage.id);
        }
    }

    private sealed class CrackScope
    {
        public IReadOnlyList<(float, int)> cracks;
        public FootageCast footage;

        internal void SpawnAlongCracks()
        {
            // along is half the row; a foe with across 0 always gets one at second argument 6 and,
            // past along 14, another at 0.62 × along capped at 40, so row 40 gives along 20 and a
            // second foe at 12.4.
            foreach (var (across, row) in cracks)
            {
                float along = row * 0.5f;
                if (across == 0f)
                {
                    footage.game.FoeAt(0f, 6f, ordinary: true, quiet: true);
                    if (along > 14f)
                    {
                        footage.game.FoeAt(0f, MathF.Min(along * 0.62f, 40f), ordinary: true, quiet: true);
                    }
                }
                else
                {
                    // Foes off the centre line use 0.6 × along, capped at 12.
                    footage.game.FoeAt(across, MathF.Min(along * 0.6f, 12f), ordinary: true, quiet: true);
                }
            }
        }
    }

    private sealed class SlamScope
    {
        public AbilityTiers.GroundSlamTier row;
        public FootageCast footage;

        internal void SpawnInRings()
        {
            // The third foe's along is chosen so along² + 2² = r²; with Rings 2, r is 4.4, r² is
            // 19.36 and along is √15.36, about 3.92. The first two satisfy along² + across² =
            // 19.36 and 43.56.
            float r = 2.2f * row.Rings;
            footage.game.Foe(MathF.Sqrt(16.12f), -1.8f, ordinary: true, quiet: true);
            footage.game.Foe(MathF.Sqrt(42.559998f), 1f, ordinary: true, quiet: true);
            footage.game.Foe(MathF.Sqrt(r * r - 4f), 2f, ordinary: true, quiet: true);
        }
    }

    private sealed class LeapScope
    {
        public float distance;
        public AbilityTiers.LeapTier row;
        public FootageCast footage;

        internal void SpawnLanding()
        {
            // Six foes sit around the landing distance, with three more about 11 further on only
            // when ReLeapSeconds is positive.
            footage.game.Foe(distance, 0f, ordinary: true, quiet: true);
            footage.game.Foe(distance + 2.2f, -2.6f, ordinary: true, quiet: true);
            footage.game.Foe(distance + IntroFunnelBoost, IntroFunnelBoost, ordinary: true, quiet: true);
            footage.game.Foe(distance + 4.6f, 0f, ordinary: true, quiet: true);
            footage.game.Foe(distance + 4f, -5f, ordinary: true, quiet: true);
            footage.game.Foe(distance + 4.4f, 5f, ordinary: true, quiet: true);
            if (row.ReLeapSeconds > 0f)
            {
                footage.game.Foe(distance + 11f, 0f, ordinary: true, quiet: true);
                footage.game.Foe(distance + 11.5f, -3f, ordinary: true, quiet: true);
                footage.game.Foe(distance + 11.5f, 3f, ordinary: true, quiet: true);
            }
        }
    }

    private sealed class LineScope
    {
        public float distance;
        public FootageCast footage;

        internal void SpawnLine()
        {
            footage.game.Foe(distance, 0f, ordinary: true, quiet: true);
            footage.game.Foe(distance, -2.6f, ordinary: true, quiet: true);
            footage.game.Foe(distance, IntroFunnelBoost, ordinary: true, quiet: true);
        }
    }

    private sealed class ChainsScope
    {
        public float reach;
        public AbilityTiers.ChainsTier row;
        public FootageCast footage;

        internal void SpawnTargets()
        {
            // One foe at reach, a second when Targets is at least 2 and a third when it is at
            // least 3; Targets of 1 or less gives one.
            footage.game.Foe(reach, 0f, ordinary: true, quiet: true);
            if (row.Targets >= 2)
            {
                footage.game.Foe(reach - 3f, 2.4f, ordinary: true, quiet: true);
            }
            if (row.Targets >= 3)
            {
                footage.game.Foe(reach - 5f, -2.4f, ordinary: true, quiet: true);
            }
        }
    }

    private sealed class ChargeScope
    {
        public AbilityTiers.ChargeTier row;
        public FootageCast footage;

        /// <summary>
        /// With positive DamageScale, foes line the lane every 3.4 from 3.2 while within 2 of
        /// Metres, at most nine, alternating across 3 and -0.35; Metres 14 gives foes at 3.2, 6.6
        /// and 10.0. Otherwise a single foe stands at half the lane.
        /// </summary>
        internal void SpawnLane()
        {
            if (row.DamageScale > 0f)
            {
                int k = 0;
                for (float g = 3.2f; g <= row.Metres - 2f && k < 9; g += 3.4f, k++)
                {
                    footage.game.Foe(g, k % 2 == 0 ? 3f : -0.35f, ordinary: true, quiet: true);
                }
            }
            else
            {
                footage.game.Foe(row.Metres * 0.5f, 3f, ordinary: true, quiet: true);
            }
            // Two more foes just past the lane's end only when EndStunSeconds is positive.
            if (row.EndStunSeconds > 0f)
            {
                footage.game.Foe(row.Metres + 2f, -2.6f, ordinary: true, quiet: true);
                footage.game.Foe(row.Metres + 2.4f, 1.6f, ordinary: true, quiet: true);
            }
        }
    }

    private sealed class VenomScope
    {
        public AbilityTiers.VenomTier row;
        public FootageCast footage;

        internal void SpawnRow()
        {
            // Globs 1 gives one foe and 3 gives three; any other count gives five, all at along
            // 10.
            float[] across;
            int globs = row.Globs;
            switch (globs)
            {
                case 1:
                    across = [0f];
                    break;
                case 3:
                    across = [-2.2f, 0f, 2.2f];
                    break;
                default:
                    across = [-4f, -2f, 0f, 2f, 4f];
                    break;
            }
            for (int g = 0; g < across.Length; g++)
            {
                float z = across[g];
                footage.game.Foe(10f, z, ordinary: true, quiet: true);
            }
        }
    }

    private sealed class BurrowScope
    {
        public float distance;
        public AbilityTiers.BurrowTier row;
        public FootageCast footage;

        internal void SpawnAround()
        {
            // One foe at distance, plus three round it only when Launches is set.
            footage.game.Foe(distance, 0f, ordinary: true, quiet: true);
            if (row.Launches)
            {
                footage.game.Foe(distance + 0.6f, -1.8f, ordinary: true, quiet: true);
                footage.game.Foe(distance + 0.6f, 1.9f, ordinary: true, quiet: true);
                footage.game.Foe(distance - 1.6f, -0.6f, ordinary: true, quiet: true);
            }
        }
    }
    #endregion
    #region For moving homes about
    private sealed class HomesteadScope
    {
        public Game game;
        public string id;

        internal HomesteadOffice.ArrangeResult Arrange(int revision, HomesteadPlan plan)
        {
            return game.ArrangeNow(id, revision, plan);
        }

        /// <summary>
        /// True only when no homestead is still being laid and no ground wait is pending.
        /// </summary>
        internal bool Settled()
        {
            if (game._homesteadLaying.Count == 0)
            {
                return !game._homesteadGroundWait;
            }
            return false;
        }

        internal bool KeyDown(Key key)
        {
            return game._keyboard.IsKeyPressed(key);
        }
    }

    private sealed partial class eur : IEnumerable<float>, IEnumerable, IEnumerator<float>, IEnumerator, IDisposable
    {
        private int bblm;
        private float bbln;
        private int bblo;
        public Game bblp;
        private eul bblq;
        private HomesteadRules bblr;
        private string[] bbls;
        private IReadOnlyList<IWildSource> bblt;
        private int bblu;
        private int bblv;
        private SquareKey bblw;
        private HomesteadRecord bblx;
        private WorldLandView bbly;
        private (int, int)[] bblz;
        private int bbma;
        private (int, int)[] bbmb;
        private int bbmc;
        private int bbmd;
        private Vector2 bbme;
        private Vector2 bbmf;

        [DebuggerHidden]
        public eur(int state)
        {
            // bblm holds the step state: -2 not yet handed out, 0 ready to start, 1 running, -1
            // finished. bblo records the creating thread for GetEnumerator's reuse check.
            bblm = state;
            bblo = Environment.CurrentManagedThreadId;
        }

        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            // Clears the held references and sets the state to -2, the value GetEnumerator treats
            // as ready to hand this object out again.
            bblq = default;
            bblr = null;
            bbls = null;
            bblt = null;
            bblx = null;
            bbly = null;
            bblz = null;
            bbmb = null;
            bblm = -2;
        }
    }

    /// <summary>
    /// The home pictures' script as a sequence: each step runs <see cref="HsScript"/> on to its
    /// next wait and yields that wait in seconds. Asked for again from another thread, or once
    /// under way, it hands out a fresh run.
    /// </summary>
    private sealed partial class eur
    {
        private IEnumerator<float>? bbmg;

        float IEnumerator<float>.Current => bbln;

        object IEnumerator.Current => bbln;

        public IEnumerator<float> GetEnumerator()
        {
            // Only an object still at -2, asked on its creating thread, returns itself; every
            // other call gets a new run sharing bblp.
            if (bblm == -2 && bblo == Environment.CurrentManagedThreadId)
            {
                bblm = 0;
                return this;
            }
            return new eur(0) { bblp = bblp };
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool MoveNext()
        {
            // The first MoveNext starts HsScript; later calls forward to it until it ends, then
            // the state becomes -1 and further calls return false.
            if (bblm == 0)
            {
                bbmg = bblp.HsScript();
                bblm = 1;
            }
            if (bblm != 1 || bbmg == null) return false;
            if (bbmg.MoveNext())
            {
                bbln = bbmg.Current;
                return true;
            }
            bblm = -1;
            return false;
        }

        void IEnumerator.Reset() => throw new NotSupportedException();
    }

    /// <summary>What the script's local steps share; the sequence only keeps it and lets it go.</summary>
    private struct eul
    {
    }
    #endregion
}
