using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belnozo.Core;

/// <summary>One library file as the library lists it: its path, the sha of its
/// bytes, its size, the library revision it was saved at, when, by whom and
/// from which machine.</summary>
public sealed record OfficialFile(string Path, string Sha, long Size, int Rev, string At, string By, string Machine);

/// <summary>A clash on one path: <c>Base</c> is what this computer last had
/// of it, <c>Official</c> the file as the library records it.</summary>
public sealed record OfficialClash(string Path, string? Base, OfficialFile? Official);

/// <summary>What one HTTP question to the library was answered with.
/// <c>Status</c> is 0 for no answer at all (the computer is not on the
/// network, and the library is not there to say).</summary>
public readonly record struct OfficialAnswer(int Status, string Error)
{
    /// <summary>
    /// Only 200 counts as a success; any other status, including other 2xx codes, is not Ok.
    /// </summary>
    public bool Ok => Status == 200;

    /// <summary>A status that means the library said nothing: the computer
    /// is not on the network (0), or the library broke while saying it.</summary>
    public bool Unreachable => Status == 0 || Status >= 500;
}

/// <summary>What one save to the library was met with: the library's new
/// <c>Rev</c>, the files it saved, the files that were already the same,
/// the clashes, and the path it rejected, if any.</summary>
public sealed record OfficialSaveResult(OfficialAnswer Answer, int Rev, List<string> Saved, List<string> Same, List<OfficialClash> Clashes, string? BadPath);
