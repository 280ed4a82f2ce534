/*
 * checks that every shader program in the game builds against a real GL context. Run opens a
 * hidden 64 by 64 window asking for a 3.3 core context, and its Load handler creates the GL API,
 * runs CompileAll and closes the window again. CompileAll builds each listed program from a vertex
 * file, a fragment file and an optional define list, and prints one OK or FAIL line per program.
 * The failure count goes back through a variable captured by the handler and becomes the exit
 * code.
 */
using Silk.NET.OpenGL;
using Silk.NET.Windowing;

namespace Belnozo.Core;

/// <summary>
/// links every shader program in the game against a real GL context, created in a hidden
/// window, prints each result and reports whether any failed.
/// </summary>
public static class ShaderCheck
{
    /// <summary>
    /// opens a hidden 3.3 core window, links every program once it loads, and returns 0 if
    /// all of them linked, 1 otherwise.
    /// </summary>
    public static int Run()
    {
        var options = WindowOptions.Default;
        options.IsVisible = false;
        options.Size = new Silk.NET.Maths.Vector2D<int>(64, 64);
        options.API = new GraphicsAPI(ContextAPI.OpenGL, ContextProfile.Core, ContextFlags.Default, new APIVersion(3, 3));

        // this starts at -1 so that Run still returns 1 if Load never fires and nothing is
        // compiled.
        int failed = -1;

        using var window = Window.Create(options);
        // GL calls need a live context, and one exists only once the window has loaded, so the
        // compiling runs inside this handler rather than after Create.
        window.Load += () =>
        {
            var gl = window.CreateOpenGL();
            failed = CompileAll(gl);
            // closing here ends the loop in window.Run, so Run goes on to return after a single
            // pass.
            window.Close();
        };
        window.Run();

        // only a clean run gives 0. Three failures give 1, and so does the untouched -1.
        return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// links each shader variant in turn and returns how many failed.
    /// </summary>
    private static int CompileAll(GL gl)
    {
        var voxelVert = Path.Combine(Paths.Shaders, "voxel.vert");
        var voxelFrag = Path.Combine(Paths.Shaders, "voxel.frag");
        // the foliage variants also need the flora material slots defined.
        var withSlots = new[]
        {
            "FLORA_MAT_PRIMARY 48u",
            "FLORA_MAT_SECONDARY 49u",
            "FLORA_MAT_ACCENT 50u",
        };

        // each entry is a printed name, a vertex path, a fragment path and a define list, where
        // null means no defines. The post-process entries reuse post.vert with different fragment
        // files.
        var checks = new[]
        {
            ("voxel", voxelVert, voxelFrag, (string[]?)null),
            ("voxel LOD", voxelVert, voxelFrag, new[] { "LOD" }),
            ("voxel LOD FADE", voxelVert, voxelFrag, new[] { "LOD", "FADE" }),
            ("voxel FOLIAGE", voxelVert, voxelFrag, new[] { "FOLIAGE" }.Concat(withSlots).ToArray()),
            ("voxel FOLIAGE IMPOSTOR", voxelVert, voxelFrag,
                new[] { "FOLIAGE", "IMPOSTOR" }.Concat(withSlots).ToArray()),
            ("voxel HDWATER", voxelVert, voxelFrag,
                new[] { "HDWATER" }),
            ("voxel HDWATER RAYTRACE", voxelVert, voxelFrag,
                new[] { "HDWATER", "RAYTRACE" }),
            ("voxel LOD HDWATER", voxelVert, voxelFrag,
                new[] { "LOD", "HDWATER" }),
            ("voxel LOD FADE HDWATER", voxelVert, voxelFrag,
                new[] { "LOD", "FADE", "HDWATER" }),
            ("shadow", Path.Combine(Paths.Shaders, "shadow.vert"), Path.Combine(Paths.Shaders, "shadow.frag"), (string[]?)null),
            ("shadow FOLIAGE", Path.Combine(Paths.Shaders, "shadow.vert"), Path.Combine(Paths.Shaders, "shadow.frag"), new[] { "FOLIAGE" }),
            ("shadow FOLIAGE IMPOSTOR", Path.Combine(Paths.Shaders, "shadow.vert"), Path.Combine(Paths.Shaders, "shadow.frag"), new[] { "FOLIAGE", "IMPOSTOR" }),
            ("sky", Path.Combine(Paths.Shaders, "sky.vert"), Path.Combine(Paths.Shaders, "sky.frag"), (string[]?)null),
            ("cloud", Path.Combine(Paths.Shaders, "cloud.vert"), Path.Combine(Paths.Shaders, "cloud.frag"), (string[]?)null),
            ("weather", Path.Combine(Paths.Shaders, "weather.vert"), Path.Combine(Paths.Shaders, "weather.frag"), (string[]?)null),
            ("fx", Path.Combine(Paths.Shaders, "fx.vert"), Path.Combine(Paths.Shaders, "fx.frag"), (string[]?)null),
            ("ui", Path.Combine(Paths.Shaders, "ui.vert"), Path.Combine(Paths.Shaders, "ui.frag"), (string[]?)null),
            ("post", Path.Combine(Paths.Shaders, "post.vert"), Path.Combine(Paths.Shaders, "post.frag"), (string[]?)null),
            ("ssao", Path.Combine(Paths.Shaders, "post.vert"), Path.Combine(Paths.Shaders, "ssao.frag"), (string[]?)null),
            ("ssao blur", Path.Combine(Paths.Shaders, "post.vert"), Path.Combine(Paths.Shaders, "ssao_blur.frag"), (string[]?)null),
            ("rays", Path.Combine(Paths.Shaders, "post.vert"), Path.Combine(Paths.Shaders, "rays.frag"), (string[]?)null),
            ("dlss motion", Path.Combine(Paths.Shaders, "post.vert"), Path.Combine(Paths.Shaders, "motion.frag"), (string[]?)null),
        };

        // names the renderer and GL version the results below were produced on.
        Console.WriteLine($"shadercheck: {gl.GetStringS(StringName.Renderer)} / {gl.GetStringS(StringName.Version)}");

        int failed = 0;
        foreach (var (name, vert, frag, defines) in checks)
        {
            try
            {
                // building the program is the check itself, and it is disposed at once. Any
                // exception thrown while building it counts as a failure for this entry.
                using var program = new Belnozo.Rendering.ShaderProgram(gl, vert, frag, defines);
                Console.WriteLine($"  OK    {name}");
            }
            catch (Exception e)
            {
                // the loop carries on after a failure, so every program gets a line and the count
                // covers all of them.
                failed++;
                Console.WriteLine($"  FAIL  {name}\n{e.Message}");
            }
        }

        Console.WriteLine(failed == 0 ? "shadercheck: every program linked" : $"shadercheck: {failed} program(s) failed");
        return failed;
    }

    internal static string ShaderFile(string name) => Path.Combine(Paths.Shaders, name);
}
