using System;

namespace Belnozo.Entities;

/// <summary>
/// Raised when a village site changes, for whoever keeps the saved state of
/// that village.
/// </summary>
public static class VillageChanges
{
    public static event Action<int, int>? Changed;

    /// <summary>
    /// Every handler, each in its own catch, over the subscriber snapshot
    /// (re-subscription during a handler takes effect next raise). A failing
    /// handler must not stop the others or propagate into the caller; its
    /// failure is written to the error output instead.
    /// </summary>
    public static void Raise(int siteX, int siteZ)
    {
        // The delegate is copied once, so handlers that subscribe or unsubscribe during the loop
        // don't change this raise.
        var handlers = Changed;
        if (handlers is null) return;
        foreach (Action<int, int> handler in handlers.GetInvocationList())
        {
            try
            {
                handler(siteX, siteZ);
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine($"A village-changed subscriber failed for ({siteX}, {siteZ}): "
                    + $"{exception.GetType().Name}: {exception.Message}");
            }
        }
    }
}
