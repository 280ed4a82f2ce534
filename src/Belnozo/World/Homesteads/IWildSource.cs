/*
 * Contract for sources that add wild keep-outs to a list and expose Print.
 */
using System.Collections.Generic;

namespace Belnozo.World.Homesteads;

public interface IWildSource
{
    void Contribute(WildContext context, List<IWildKeepOut> into);
    string Print { get; }
}
