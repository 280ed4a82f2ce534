namespace Belnozo.World.Features;

/// <summary>
/// Per-site weighted sampling that keeps every surviving site's assignment when
/// the candidate set changes. Each candidate gets an exponential key
/// -log(u)/weight from a hash of the site and the candidate id, and the smallest
/// key wins, so removing a candidate can only move the sites that had chosen it.
///
/// The mixer is the splitmix64 finaliser, so one site hashed under distinct
/// candidate ids gives independent uniforms with no RNG state shared between
/// sites. IdHash is FNV-1a over UTF-8 because string.GetHashCode is not stable
/// across runs.
/// </summary>
public static class StableChoice
{
    /// <summary>One site's key for a grid node.</summary>
    public static ulong SiteKey(int x, int z, ulong salt = 0)
        => Mix(((ulong)(uint)x << 32 | (uint)z) ^ salt * 0x9E3779B97F4A7C15ul);

    public static ulong IdHash(string id)
    {
        ulong h = 0xCBF29CE484222325ul;
        foreach (byte b in System.Text.Encoding.UTF8.GetBytes(id))
        {
            h ^= b;
            h *= 0x00000100000001B3ul;
        }
        return h;
    }

    private static ulong Mix(ulong z)
    {
        z += 0x9E3779B97F4A7C15ul;
        z = (z ^ z >> 30) * 0xBF58476D1CE4E5B9ul;
        z = (z ^ z >> 27) * 0x94D049BB133111EBul;
        return z ^ z >> 31;
    }

    /// <summary>
    /// The key for one site and candidate: smaller wins, with probability
    /// proportional to weight. The 52-bit uniform is offset by half a step, so it
    /// lies strictly inside (0,1) and -log(u)/w is finite and positive.
    /// </summary>
    public static double Score(ulong siteKey, string id, double weight)
    {
        // The top 52 bits fit a double exactly; with the half step the smallest u is 0.5 / 2^52,
        // so the log stays finite.
        double u = ((Mix(siteKey ^ IdHash(id)) >> 12) + 0.5) / (double)(1ul << 52);
        return -System.Math.Log(u) / weight;
    }

    /// <summary>
    /// The candidate this site draws. Default for an empty set or when every
    /// candidate is excluded or has no positive weight.
    /// </summary>
    public static T? Pick<T>(
        System.Collections.Generic.IEnumerable<T> candidates,
        System.Func<T, string> id,
        System.Func<T, double> weight,
        ulong siteKey,
        System.Func<T, bool>? exclude = null)
    {
        T? best = default;
        double bestScore = double.PositiveInfinity;
        // The empty starting id cannot win a tie, since a tie needs a real score below infinity.
        string bestId = "";
        foreach (T c in candidates)
        {
            if (exclude != null && exclude(c)) continue;
            double w = weight(c);
            // Zero, negative and NaN weights are all skipped; NaN fails the comparison too.
            if (w <= 0) continue;
            string cid = id(c);
            double score = Score(siteKey, cid, w);
            // On an exact score tie the id order decides, so the choice does not
            // depend on the order the caller enumerates the candidates in.
            if (score < bestScore || (score == bestScore && string.CompareOrdinal(cid, bestId) < 0))
            {
                best = c;
                bestScore = score;
                bestId = cid;
            }
        }
        return best;
    }
}
