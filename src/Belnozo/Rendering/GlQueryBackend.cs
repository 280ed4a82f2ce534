using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

/// <summary>The timer queries <see cref="GpuTimer"/> issues, over the real GL context.</summary>
public sealed class GlQueryBackend : IGpuQueryBackend
{
    private readonly GL _gl;

    public GlQueryBackend(GL gl)
    {
        _gl = gl;
    }

    public uint Create() => _gl.GenQuery();

    /// <summary>
    /// Only one time-elapsed query may run at once; the timer ends each pass before it begins the
    /// next.
    /// </summary>
    public void Begin(uint query) => _gl.BeginQuery(QueryTarget.TimeElapsed, query);

    public void End() => _gl.EndQuery(QueryTarget.TimeElapsed);

    /// <summary>Asks without waiting whether the GPU has the query's time ready.</summary>
    public bool IsAvailable(uint query)
    {
        _gl.GetQueryObject(query, QueryObjectParameterName.ResultAvailable, out int available);
        return available != 0;
    }

    public long ReadNanoseconds(uint query)
    {
        _gl.GetQueryObject(query, QueryObjectParameterName.Result, out ulong nanoseconds);
        return (long)nanoseconds;
    }

    public void Delete(uint query) => _gl.DeleteQuery(query);

    /// <summary>Holds the CPU until the GPU has finished everything issued so far.</summary>
    public void Fence() => _gl.Finish();
}
