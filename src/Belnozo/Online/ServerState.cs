/*
 * Int-backed server states, starting from Checking at zero.
 */
namespace Belnozo.Online;

public enum ServerState
{
    Checking = 0,
    Online = 1,
    Offline = 2,
    UpdateRequired = 3,
}
