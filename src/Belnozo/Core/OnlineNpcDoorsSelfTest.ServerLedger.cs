using System.Numerics;
using Belnozo.Entities;
using Belnozo.Online;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class OnlineNpcDoorsSelfTest
{
    sealed partial class Link<TWorld>
    {
        // The server hears one request: a hold or a release is put to its ledger for the leaf the
        // request names, on the server's own world, as the client's walker; a ReleaseAll lets go of
        // every walker the client has had hold a door.
        void Hear(NpcDoorRequest request)
        {
            if (request.Op == NpcDoorOp.ReleaseAll)
            {
                foreach (var walker in _walkers.Keys) Ledger.Forget(walker, Now);
                _walkers.Clear();
                return;
            }
            var key = (request.X, request.Y, request.Z);
            // A leaf is looked up once, while its door still stands in the server's world, and
            // kept, since an open door's voxels are air and no longer read as a door.
            if (!_leaves.TryGetValue(key, out var leaf))
            {
                if (Doors.LeafAt(Server, request.X, request.Y, request.Z) is not { } found)
                {
                    Violations.Add($"t={Now:0.00}: a request named {key}, where the server has no door");
                    return;
                }
                _leaves[key] = leaf = new NpcDoorLeaf(found);
            }
            int id = request.Walker;
            if (request.Op == NpcDoorOp.Hold)
            {
                Ledger.Hold(leaf, id, new Vector3(request.FeetX, request.FeetY, request.FeetZ), request.WantOpen, Now);
                if (!_walkers.TryGetValue(id, out var held)) _walkers[id] = held = [];
                held.Add(leaf.Key.GetHashCode());
                return;
            }
            Ledger.Release(leaf, id, Now);
            if (_walkers.TryGetValue(id, out var holding) && holding.Remove(leaf.Key.GetHashCode()) && holding.Count == 0)
                _walkers.Remove(id);
        }
    }
}
