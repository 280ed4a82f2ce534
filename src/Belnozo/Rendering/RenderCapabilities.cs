using System;
using System.Collections.Generic;
using Silk.NET.OpenGL;
namespace Belnozo.Rendering;
/// <summary>
/// The optional OpenGL capabilities this build can rely on.
/// </summary>
public sealed record RenderCapabilities(bool ClipControl, bool TimerQuery, bool BufferStorage, bool NvxMemory)
{
	/// <summary>
	/// <c>glClipControl</c>, which lets the projection map depth onto a zero to one
	/// range instead of the negative one to one range OpenGL defaults to.
	/// </summary>
	public const string ClipControlName = "GL_ARB_clip_control";
	/// <summary><c>glQueryCounter</c>, needed to time the GPU directly.</summary>
	public const string TimerQueryName = "GL_ARB_timer_query";
	/// <summary><c>glNamedBufferStorage</c>, an immutable allocation with its write policy fixed up front.</summary>
	public const string BufferStorageName = "GL_ARB_buffer_storage";
	/// <summary>The NVIDIA video memory query.</summary>
	public const string NvxMemoryName = "GL_NVX_gpu_memory_info";
	/// <summary>Reads the extension list exactly as the driver returns it, matching whole names rather than substrings.</summary>
	public static RenderCapabilities Parse(IEnumerable<string> extensions) {
		// Ordinal comparison because extension names are matched by exact case.
		var set = new HashSet<string>(StringComparer.Ordinal);
		foreach (string extension in extensions) {
			// Blank entries are skipped and surrounding whitespace is trimmed, so padded or empty
			// driver strings cannot cause a false match.
			if (string.IsNullOrWhiteSpace(extension) == false) {
				set.Add(extension.Trim());
			}
		}
		// Any extension absent from the list leaves its flag false; an empty list yields all
		// false.
		return new RenderCapabilities(
			ClipControl: set.Contains(ClipControlName),
			TimerQuery: set.Contains(TimerQueryName),
			BufferStorage: set.Contains(BufferStorageName),
			NvxMemory: set.Contains(NvxMemoryName));
	}
}
