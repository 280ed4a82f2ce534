using System.Numerics;

namespace Belnozo.Online.Voice;

/// <summary>
/// Names and positions of the other people, for the voice layer. Thin, so the
/// voice classes stay free of game state and can be tested without it.
/// </summary>
public sealed class RemotePlayersRoster : IVoiceRoster
{
    readonly RemotePlayers _remotes;
    public RemotePlayersRoster(RemotePlayers remotes) => _remotes = remotes;

    public bool TryGet(int netId, out string name, out Vector3 position)
    {
        // The outputs are set even on failure, since out parameters must be assigned.
        name = ""; position = default;
        var remote = _remotes.Get(netId);

        if (remote == null) return false;
        name = remote.Name;
        position = remote.State.Position;
        return true;
    }
}
