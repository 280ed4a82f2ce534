using System.Text.Json;
using System.Text.Json.Serialization;
using Belnozo.Core;
using Belnozo.World.Homesteads;

namespace Belnozo.Items;

/// <summary>What one account has laid down as building plans, kept in one directory with one
/// file per plan.</summary>
public sealed class PlanShelf
{
    /// <summary>Where its plans are kept, and whose.</summary>
    private string _directory;
    /// <summary>
    /// Set once here and stamped on every plan loaded or made, whatever owner the file itself
    /// records.
    /// </summary>
    private long _owner;

    private readonly List<SavedPlan> _plans = new();

    public PlanShelf(string directory, long owner = 0)
    {
        _directory = directory;
        _owner = owner;
    }

    public IReadOnlyList<SavedPlan> All => _plans;

    public bool Full => _plans.Count >= PlayerPlans.MaxPlans;

    public SavedPlan Find(string id) =>
        _plans.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.Ordinal));

    public void Load()
    {
        _plans.Clear();
        if (!Directory.Exists(_directory))
        {
            return;
        }

        // The file is named for its plan, so a save that does not say the same is broken, or
        // tampered with.
        foreach (string file in Directory.EnumerateFiles(_directory, "hp_*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            // Stops at the cap even when more files sit in the directory; being sorted by name,
            // the files read first decide which plans are kept.
            if (_plans.Count >= PlayerPlans.MaxPlans)
            {
                break;
            }

            try
            {
                // Checked before reading, so an oversized file is never read into memory; twice
                // the packed limit leaves room for the JSON around the plan.
                if (new FileInfo(file).Length > 2 * PlayerPlans.MaxPackedBytes)
                {
                    Skip(file, "it is too big to be a plan");
                    continue;
                }

                // The file name has to equal the id exactly, case included, which is also the name
                // Save writes the file under.
                SavedPlan plan = JsonSerializer.Deserialize<SavedPlan>(File.ReadAllText(file), JsonOptions);
                if (plan == null || !string.Equals(Path.GetFileNameWithoutExtension(file), plan.Id, StringComparison.Ordinal))
                {
                    Skip(file, "its name is not its plan's");
                    continue;
                }

                // A plan that does not open as a legal plan is passed over.
                if (PlayerPlans.Open(plan, out string why) == null)
                {
                    Skip(file, why);
                    continue;
                }

                plan.Owner = _owner;
                // A name that cleans down to nothing is replaced, so every kept plan has a name to
                // sort and show.
                plan.Name = BenchRequests.CleanName(plan.Name) is { Length: > 0 } n ? n : "NEW PLAN";
                _plans.Add(plan);
            }
            catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException or UnauthorizedAccessException)
            {
                Skip(file, ex.Message);
            }
        }

        // Sorted once after loading rather than per file, since the enumeration order was only
        // used to apply the cap.
        _plans.Sort(ByNameThenId);
    }

    /// <summary>Alphabetical as the names read; the id settles the order two names that match
    /// under the fold are listed in.</summary>
    private static int ByNameThenId(SavedPlan a, SavedPlan b)
    {
        // Two names differing only in case compare equal here, and the ordinal id comparison then
        // gives a stable order.
        int names = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        return names != 0
            ? names
            : string.Compare(a.Id, b.Id, StringComparison.Ordinal);
    }

    private static void Skip(string file, string why)
    {
        Console.WriteLine("Skipping unreadable building plan '" + Path.GetFileName(file) + "': " + why);
    }

    /// <summary>Keep what has been laid down, under the given name.
    ///
    /// The plan is written under the id it is made with; one that replaces a kept plan takes its
    /// place, and the old one is removed when the ids differ.
    ///
    /// Null with why says what went wrong.
    /// </summary>
    public SavedPlan Save(FreeBuilding design, string name, string? replaces, out string why)
    {
        SavedPlan plan = PlayerPlans.Make(design, name, _owner, out why);
        if (plan == null)
        {
            return null!;
        }

        // Changing one that is kept changes no count; a new one on a full shelf has nowhere to go.
        bool changes = replaces != null && Find(replaces) != null;
        // A plan whose id is already kept, or one replacing a kept plan, is let through on a full
        // shelf because the count will not grow.
        if (Find(plan.Id) == null && !changes && Full)
        {
            why = $"YOU KEEP {PlayerPlans.MaxPlans} PLANS - DELETE ONE FIRST";
            return null!;
        }

        try
        {
            Directory.CreateDirectory(_directory);
            File.WriteAllText(
                Path.Combine(_directory, plan.Id + ".json"),
                JsonSerializer.Serialize(plan, JsonOptions));

            // Kept under another id now, the old one is no longer that plan.
            if (changes && !string.Equals(replaces, plan.Id, StringComparison.Ordinal))
            {
                Remove(replaces);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            why = "THE PLAN COULD NOT BE WRITTEN";
            return null!;
        }

        // Any earlier entry with the same id is dropped first, so re-saving never lists a plan
        // twice.
        _plans.RemoveAll(p => string.Equals(p.Id, plan.Id, StringComparison.Ordinal));
        _plans.Add(plan);
        _plans.Sort(ByNameThenId);
        return plan;
    }

    /// <summary>Takes the plan off the shelf, and its file with it where the id is one
    /// <see cref="HomesteadPlans"/> recognises as drafted.</summary>
    public bool Delete(string? id)
    {
        return id != null && Remove(id);
    }

    private bool Remove(string id)
    {
        // The entry leaves the list whatever the id, but the file is deleted only for drafted ids;
        // others keep their files.
        bool had = _plans.RemoveAll(p => string.Equals(p.Id, id, StringComparison.Ordinal)) > 0;
        if (HomesteadPlans.IsDraftedId(id))
        {
            try
            {
                string file = Path.Combine(_directory, id + ".json");
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        return had;
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
}
