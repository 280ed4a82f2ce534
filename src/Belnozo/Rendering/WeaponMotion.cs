using System.Numerics;

namespace Belnozo.Rendering;

/// <summary>
/// What a weapon or worn piece does at rest, handed to the shader with its model: a breaking
/// blade, whose voxels the shader knows from a bit table, and blocks that pop or burst, which
/// the mesher bakes into each cell's payload. Binding sets the effect's clock for the model
/// about to be drawn; a model on a wielder not yet rested stays still.
/// </summary>
public sealed class WeaponMotion
{
    WeaponMotion(BladeBreak? blade, ModelBlocks? blocks)
    {
        Blade = blade;
        Blocks = blocks;
        _cells = blade?.Cells();
        _pops = blocks?.All.Any(b => b.PopFace >= 0) ?? false;
        _popEvery = blocks is null ? 0f : BlockPop.Of(blocks).Every;
        _bursts = blocks?.All.Any(b => b.Bursts) ?? false;
    }

    readonly int[]? _cells;
    readonly bool _pops;
    /// <summary>Mean seconds between one block's pops, before the shader spreads them per block.</summary>
    readonly float _popEvery;
    readonly bool _bursts;

    /// <summary>The motion of a breaking blade and of popping or bursting blocks; null when there is neither.</summary>
    public static WeaponMotion? Of(BladeBreak? blade, ModelBlocks? blocks)
    {
        if (blade is not { Count: > 0 } && blocks is not { Count: > 0 })
        {
            return null;
        }
        return new WeaponMotion(blade is { Count: > 0 } ? blade : null, blocks is { Count: > 0 } ? blocks : null);
    }

    public BladeBreak? Blade { get; }

    public ModelBlocks? Blocks { get; }

    /// <summary>The per-cell payload the model is baked with, or null when nothing rides in it.</summary>
    public Func<int, int, int, uint>? Payload => Blocks is { } blocks ? blocks.PayloadAt : null;

    /// <summary>
    /// Sets the effect up for a draw <paramref name="now"/> seconds into it; false, with the
    /// effect left off, while it has not begun.
    /// </summary>
    public bool Bind(ShaderProgram shader, double now)
    {
        if (now < 0)
        {
            Unbind(shader);
            return false;
        }
        if (Blade is { } blade)
        {
            var (progress, level) = BreakApartLaw.At(now, blade.Slices);
            shader.SetVector4("uFxBreak", new Vector4(1f, progress, level, 0f));
            shader.SetVector4("uFxShape", new Vector4(blade.LowX, blade.UpFrom, blade.DownFrom, blade.Slices));
            shader.SetInt4Array("uFxCells", _cells);
        }
        else
        {
            shader.SetVector4("uFxBreak", Vector4.Zero);
        }
        float scale = Blocks?.Scale ?? 1f;
        // The pop clock is the rest's own; the shader staggers each block by its hash.
        shader.SetVector4("uFxPop", _pops ? new Vector4(1f, (float)now, _popEvery, scale) : Vector4.Zero);
        float breath = BurstLaw.Apart(now);
        shader.SetVector4("uFxBurst", _bursts ? new Vector4(1f, breath, 0f, 0f) : Vector4.Zero);
        shader.SetVector3("uFxCentre", Blocks?.Centre ?? Vector3.Zero);
        return true;
    }

    /// <summary>Turns every effect off, so the next model drawn with the shader stays still.</summary>
    public static void Unbind(ShaderProgram shader)
    {
        shader.SetVector4("uFxBreak", Vector4.Zero);
        shader.SetVector4("uFxPop", Vector4.Zero);
        shader.SetVector4("uFxBurst", Vector4.Zero);
        shader.SetVector3("uFxPart", Vector3.Zero);
    }
}
