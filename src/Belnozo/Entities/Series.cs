using System.Collections.ObjectModel;

namespace Belnozo.Entities;

/// <summary>
/// A read-only view over a list the keeper has just filled, so a caller cannot cast what it is
/// handed back to a list and add to or remove from the keeper's snapshot.
/// </summary>
public sealed class Series<T>(IList<T> items) : ReadOnlyCollection<T>(items);
