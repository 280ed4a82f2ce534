using System.Numerics;
using System.Text;
using Belnozo.Core;
using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

/// <summary>A linked vertex + fragment program, with the uniform setters the renderer needs.</summary>
public sealed class ShaderProgram : IDisposable, IUniformSink
{
    private readonly GL _gl;
    private readonly uint _handle;

    /// <summary>Where an <c>#include</c> looks for its file.</summary>
    private static string IncludeRoot { get => Paths.Shaders; }

    public ShaderProgram(GL gl, string vertexPath, string fragmentPath) : this(gl, vertexPath, fragmentPath, null)
    {
    }

    public ShaderProgram(GL gl, string vertexPath, string fragmentPath, IReadOnlyList<string>? defines)
    {
        _gl = gl;
        // Both stages are compiled before the program exists, so a compile error throws before
        // anything is created; a vertex shader that fails leaks nothing, but a fragment failure
        // leaves the compiled vertex shader undeleted.
        var vertex = Compile(ShaderType.VertexShader, Preprocess(vertexPath, defines), vertexPath);
        var fragment = Compile(ShaderType.FragmentShader, Preprocess(fragmentPath, defines), fragmentPath);

        _handle = _gl.CreateProgram();
        _gl.AttachShader(_handle, vertex);
        _gl.AttachShader(_handle, fragment);
        _gl.LinkProgram(_handle);

        _gl.GetProgram(_handle, ProgramPropertyARB.LinkStatus, out var status);
        if (status == 0)
        {
            throw new InvalidOperationException($"Shader link failed:\n{_gl.GetProgramInfoLog(_handle)}");
        }

        // Once linked, the program keeps its own copy of the code, so the shader objects can be
        // detached and deleted at once.
        _gl.DetachShader(_handle, vertex);
        _gl.DetachShader(_handle, fragment);
        _gl.DeleteShader(vertex);
        _gl.DeleteShader(fragment);
    }

    /// <summary>
    /// Reads a shader file and splices the files it includes into it, so that there is one
    /// copy of every helper and the copies of it cannot drift apart.
    /// </summary>
    public static string Preprocess(string path, IReadOnlyList<string>? defines = null)
    {
        return PreprocessSource(File.ReadAllText(path), Path.GetFileName(path), defines);
    }

    /// <summary>
    /// The string version.
    ///
    /// <paramref name="defines"/> is spliced in as <c>#define</c> lines directly after the
    /// <c>#version</c> line, with a <c>#line</c> directive restoring the line numbers the
    /// source had, so a compiler error still points at the file it came from.
    /// </summary>
    public static string PreprocessSource(string source, string name, IReadOnlyList<string>? defines)
    {
        // The includes are spliced before the defines go in, so the #version line found below is
        // always the outer file's own.
        source = Splice(source, name, oneLevel: true);
        if (defines is { Count: > 0 })
        {
            // Finding the #version line throws when the file has none, but only when there are
            // defines to place; without defines the source passes through as it is.
            var after = EndOfVersionLine(source, name);
            var header = string.Concat(defines.Select(d => $"#define {d}\n"));
            // Back to the line numbering of the shader's own text, which follows this block.
            header += $"#line {LinesIn(source[..after]) + 1} 0\n";
            source = source[..after] + header + source[after..];
        }
        return source;
    }

    /// <summary>
    /// The index just past the <c>#version</c> line, because GLSL requires the
    /// <c>#version</c> directive to be the first thing in a file and nothing may precede it.
    /// Comments and blank lines are allowed to, so those are stepped over first. A file
    /// with none of its own is a mistake rather than something to be helpful about: the
    /// defines have nowhere legal to go.
    /// </summary>
    private static int EndOfVersionLine(string source, string name)
    {
        var start = StartOfCode(source);
        if (!source.AsSpan(start).StartsWith("#version", StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"{name} does not begin with #version, so there is nowhere to put its defines.");
        }
        // A #version on the last line with no newline puts the defines at the very end, after the
        // whole source.
        var line = source.IndexOf('\n', start);
        return line < 0 ? source.Length : line + 1;
    }

    /// <summary>
    /// The index of the first character that is real code, stepping over blank space and
    /// over comments.
    /// </summary>
    private static int StartOfCode(string source)
    {
        var i = 0;
        while (i < source.Length)
        {
            if (char.IsWhiteSpace(source[i]))
            {
                i++;
            }
            else if (source.AsSpan(i).StartsWith("//", StringComparison.Ordinal))
            {
                var end = source.IndexOf('\n', i);
                i = end < 0 ? source.Length : end + 1;
            }
            else if (source.AsSpan(i).StartsWith("/*", StringComparison.Ordinal))
            {
                // An unclosed block comment runs to the end of the source, and the #version check
                // then fails on the empty rest.
                var end = source.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? source.Length : end + 2;
            }
            else
            {
                break;
            }
        }
        return i;
    }

    private static int LinesIn(string text)
    {
        var lines = 1;
        foreach (var ch in text)
        {
            if (ch == '\n')
            {
                lines++;
            }
        }
        // A text ending in a newline has no line after that newline.
        return text.EndsWith('\n') ? lines - 1 : lines;
    }

    /// <summary>
    /// The includes are one level deep on purpose: an included file may not include another.
    /// </summary>
    private static string Splice(string source, string name, bool oneLevel)
    {
        var sb = new StringBuilder(source.Length);
        // Splitting on '\n' alone leaves any '\r' at the end of each line; the StartsWith test
        // still matches an #include, since TrimStart only strips the front.
        var lines = source.Split('\n');

        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            var trimmed = line.TrimStart();

            if (!trimmed.StartsWith("#include", StringComparison.Ordinal))
            {
                // Each line is appended with a newline, so a source without a final newline gains
                // one here.
                sb.Append(line).Append('\n');
                continue;
            }

            var lo = trimmed.IndexOf('"');
            var hi = lo < 0 ? -1 : trimmed.IndexOf('"', lo + 1);
            if (lo < 0 || hi < 0)
            {
                throw new InvalidOperationException($"{name} has an #include this reads as nothing: {trimmed.Trim()}");
            }
            // This is reached only inside an included file (oneLevel false), so a nested include
            // always throws instead of recursing.
            if (!oneLevel)
            {
                throw new InvalidOperationException(
                    $"{name} includes another file, and includes are spliced one level deep only.");
            }

            // Only a bare file name, never a path: every shader looks in the one place the
            // helpers live, and a path would let a shader reach anywhere on the disk.
            var file = trimmed[(lo + 1)..hi];
            // Path.GetFileName strips any directory part, so a name that differs from it held a
            // separator; ".." alone passes this test.
            if (file.Length == 0 || file != Path.GetFileName(file))
            {
                throw new InvalidOperationException(
                    $"{name} includes \"{file}\"; an include is a file name beside the shaders, not a path.");
            }

            var includePath = Path.Combine(IncludeRoot, file);
            if (!File.Exists(includePath))
            {
                throw new InvalidOperationException($"{name} includes {file}, which is not beside the game at {includePath}.");
            }

            var included = Splice(File.ReadAllText(includePath), file, oneLevel: false);
            // Source string number 1 marks included text and 0 the outer file, so errors in a
            // helper report as string 1.
            sb.Append("#line 1 1\n");
            sb.Append(included);
            if (!included.EndsWith('\n'))
            {
                sb.Append('\n');
            }
            // Back to this file, on the line after the one that asked for the include, so
            // an error further down still points where a person would look for it.
            sb.Append($"#line {i + 2} 0\n");
        }

        return sb.ToString();
    }

    private uint Compile(ShaderType type, string source, string path)
    {
        var shader = _gl.CreateShader(type);
        _gl.ShaderSource(shader, source);
        _gl.CompileShader(shader);

        _gl.GetShader(shader, ShaderParameterName.CompileStatus, out var status);
        if (status == 0)
        {
            throw new InvalidOperationException($"Failed to compile {Path.GetFileName(path)}:\n{_gl.GetShaderInfoLog(shader)}");
        }

        return shader;
    }

    public void Use()
    {
        _gl.UseProgram(_handle);
    }

    private readonly Dictionary<string, int> _uniforms = [];

    private int Location(string name)
    {
        // A uniform's location never changes, so it is asked of the driver once and cached.
        if (_uniforms.TryGetValue(name, out var location))
        {
            return location;
        }

        location = _gl.GetUniformLocation(_handle, name);
        _uniforms[name] = location;
        return location;
    }

    public unsafe void SetMatrix(string name, Matrix4x4 value)
    {
        // System.Numerics is row-major with row vectors, and passing it untransposed lets GLSL's
        // column-major reading produce the same product written as matrix * vector.
        _gl.UniformMatrix4(Location(name), 1, false, (float*)&value);
    }

    public void SetVector3(string name, Vector3 value)
    {
        _gl.Uniform3(Location(name), value.X, value.Y, value.Z);
    }

    public void SetFloat(string name, float value)
    {
        _gl.Uniform1(Location(name), value);
    }

    public void SetInt(string name, int value)
    {
        _gl.Uniform1(Location(name), value);
    }

    public void SetVector2(string name, Vector2 value)
    {
        _gl.Uniform2(Location(name), value.X, value.Y);
    }

    /// <summary>Three ints as such, rather than <see cref="SetVector3"/>, which would upload floats into an <c>ivec3</c>.</summary>
    public void SetInt3(string name, int x, int y, int z)
    {
        _gl.Uniform3(Location(name), x, y, z);
    }

    public void SetVector4(string name, Vector4 value)
    {
        _gl.Uniform4(Location(name), value.X, value.Y, value.Z, value.W);
    }

    public void SetVector3Array(string name, ReadOnlySpan<Vector3> values)
    {
        // A Vector3 is three packed floats, which is exactly what uniform3fv reads, so there is
        // no reason to rebuild the array as floats on the way through.
        var floats = System.Runtime.InteropServices.MemoryMarshal.Cast<Vector3, float>(values);
        _gl.Uniform3(Location(name), (uint)values.Length, floats);
    }

    public void SetFloatArray(string name, ReadOnlySpan<float> values)
    {
        _gl.Uniform1(Location(name), (uint)values.Length, values);
    }

    /// <summary>A packed array of ints, four to an entry.</summary>
    public void SetInt4Array(string name, ReadOnlySpan<int> values)
    {
        // A length that is not a multiple of four drops the trailing ints.
        _gl.Uniform4(Location(name), (uint)(values.Length / 4), values);
    }

    /// <summary>
    /// Forwarded to <c>uniform4fv</c> like the other array setters. That call sets the
    /// uniform of the <i>active program</i>, so it has to be made while this program is in use.
    /// </summary>
    public void SetVector4Array(string name, ReadOnlySpan<Vector4> values)
    {
        var floats = System.Runtime.InteropServices.MemoryMarshal.Cast<Vector4, float>(values);
        _gl.Uniform4(Location(name), (uint)values.Length, floats);
    }

    public void Dispose()
    {
        // Program uniform locations die with the handle; the cache is only valid for this
        // instance.
        _gl.DeleteProgram(_handle);
    }
}
