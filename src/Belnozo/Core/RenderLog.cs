/*
 * Produces render.log entries in three stages. Gather queries GL for the vendor strings, the
 * extension list and a DepthComponent32F framebuffer test, and packs the results into a
 * RenderLogFacts. Compose turns those facts into aligned text without any GL calls. Write appends
 * that text as a new entry, separated by a form feed line, and Trim keeps the file near MaxBytes
 * by dropping the oldest entries first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Belnozo.Rendering;
using Silk.NET.OpenGL;

namespace Belnozo.Core;

/// <summary>
/// Gathers, composes and writes render.log. Compose is separate from the GL gathering on purpose,
/// so the composed text can be tested without a GL context.
/// </summary>
public static class RenderLog
{
    public const string FileName = "render.log";
    /// <summary>
    /// The limit is checked against string Length, so it counts chars, not encoded bytes.
    /// </summary>
    public const int MaxBytes = 64 * 1024;

    /// <summary>
    /// A form feed on its own line separates one entry from the next.
    /// </summary>
    public static readonly string EntrySeparator = "\f" + Environment.NewLine;

    /// <summary>
    /// Labels are left-padded to 26 columns so that the values line up. A null vendor, renderer or
    /// version string prints as "(none)".
    /// </summary>
    public static string Compose(RenderLogFacts facts, DateTime at)
    {
        string NL = Environment.NewLine;

        var sb = new StringBuilder();
        // The "u" format writes a sortable date and time with a trailing Z. It does not convert
        // the value to UTC.
        sb.Append($"Belnozo render log, {at:u}{NL}{NL}");
        sb.Append($"GL_VENDOR    {facts.Vendor ?? "(none)"}{NL}");
        sb.Append($"GL_RENDERER  {facts.Renderer ?? "(none)"}{NL}");
        sb.Append($"GL_VERSION   {facts.Version ?? "(none)"}{NL}{NL}");

        var caps = facts.Capabilities;
        sb.Append($"extensions   {facts.ExtensionCount}{NL}");
        sb.Append($"{"GL_ARB_clip_control",-26} {YesNo(caps.ClipControl)}{NL}");
        sb.Append($"{"GL_ARB_timer_query",-26} {YesNo(caps.TimerQuery)}{NL}");
        sb.Append($"{"GL_ARB_buffer_storage",-26} {YesNo(caps.BufferStorage)}{NL}");
        sb.Append($"{"GL_NVX_gpu_memory_info",-26} {YesNo(caps.NvxMemory)}{NL}");
        sb.Append($"{"DepthComponent32F FBO",-26} {(facts.DepthFloatComplete ? "complete" : "INCOMPLETE")}{NL}{NL}");

        sb.Append($"framebuffer  {facts.FramebufferWidth} x {facts.FramebufferHeight}{NL}");
        // Each toggle gets one line, in the order the list provides.
        foreach (var (label, value) in facts.Toggles)
            sb.Append($"{label,-26} {value}{NL}");

        return sb.ToString();
    }

    static string YesNo(bool value)
    {
        return value ? "yes" : "no";
    }

    /// <summary>
    /// Appends one entry to render.log in <paramref name="directory"/> - failure is reported
    /// and returned, never thrown.
    /// </summary>
    public static bool Write(string directory, string text)
    {
        try
        {
            string path = Path.Combine(directory, FileName);
            string previous = File.Exists(path) ? File.ReadAllText(path) : "";
            // For a missing or empty file, the entry is written without a leading separator.
            string next = previous.Length == 0 ? text : previous + EntrySeparator + text;
            // Trimming runs after the append, so the new entry is always counted when deciding
            // what to keep.
            File.WriteAllText(path, Trim(next));
            return true;
        }
        catch (Exception e)
        {
            Console.WriteLine("render.log could not be written: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Keeps the newest entries that fit within MaxBytes; the newest entry is always kept.
    /// </summary>
    public static string Trim(string log)
    {
        if (log.Length <= MaxBytes)
            return log;

        // Walks backward from the newest entry. The first entry taken skips the size check, so the
        // newest entry survives even when it alone exceeds MaxBytes. For example, with entries of
        // 40000, 30000 and 20000 chars (newest last), it keeps 20000, then 30000 plus the
        // separator, which stays under 65536, and stops before the 40000 entry.
        string[] entries = log.Split(EntrySeparator, StringSplitOptions.None);
        int kept = 0;
        int length = 0;
        for (int i = entries.Length - 1; i >= 0; i--)
        {
            int cost = entries[i].Length + (kept > 0 ? EntrySeparator.Length : 0);
            if (kept > 0 && length + cost > MaxBytes)
                break;
            kept++;
            length += cost;
        }
        // TakeLast keeps the surviving entries in their original oldest-to-newest order.
        return string.Join(EntrySeparator, entries.TakeLast(kept));
    }

    /// <summary>
    /// A failure partway through listing extensions keeps whatever was read before it. Each vendor,
    /// renderer or version string that cannot be read falls back to null on its own.
    /// </summary>
    public static RenderLogFacts Gather(GL gl, int framebufferWidth, int framebufferHeight,
        IReadOnlyList<(string Label, string Value)> toggles)
    {
        var extensions = new List<string>();
        try
        {
            int count = gl.GetInteger(GetPName.NumExtensions);
            // Uses the indexed form of the Extensions query, with one call per extension.
            for (uint i = 0; i < count; i++)
                extensions.Add(gl.GetStringS(StringName.Extensions, i));
        }
        catch (Exception)
        {
        }

        return new RenderLogFacts(
            ReadString(StringName.Vendor), ReadString(StringName.Renderer), ReadString(StringName.Version),
            RenderCapabilities.Parse(extensions), extensions.Count,
            DepthFloatComplete(gl),
            framebufferWidth, framebufferHeight,
            toggles);

        string? ReadString(StringName name)
        {
            try
            {
                return gl.GetStringS(name);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Builds a throwaway 16 x 16 framebuffer whose only attachment is a 32-bit float depth
    /// texture, and reports whether GL accepts it as complete. Setting the draw and read buffers to
    /// None is needed because a framebuffer without a colour attachment can otherwise be reported
    /// incomplete.
    /// </summary>
    static unsafe bool DepthFloatComplete(GL gl)
    {
        uint framebuffer = 0;
        uint texture = 0;
        try
        {
            texture = gl.GenTexture();
            gl.BindTexture(TextureTarget.Texture2D, texture);
            gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.DepthComponent32f, 16, 16, 0,
                PixelFormat.DepthComponent, PixelType.Float, null);
            framebuffer = gl.GenFramebuffer();
            gl.BindFramebuffer(FramebufferTarget.Framebuffer, framebuffer);
            gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment,
                TextureTarget.Texture2D, texture, 0);
            gl.DrawBuffer(DrawBufferMode.None);
            gl.ReadBuffer(ReadBufferMode.None);
            return gl.CheckFramebufferStatus(FramebufferTarget.Framebuffer) == GLEnum.FramebufferComplete;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            // The cleanup has its own try, so a failure while deleting cannot replace the result
            // already chosen. It leaves framebuffer and texture bindings at 0.
            try
            {
                gl.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
                gl.BindTexture(TextureTarget.Texture2D, 0);
                if (framebuffer != 0)
                    gl.DeleteFramebuffer(framebuffer);
                if (texture != 0)
                    gl.DeleteTexture(texture);
            }
            catch (Exception)
            {
            }
        }
    }
}
