namespace Belnozo.Core;

/// <summary>How a mayor's change goes out to the host; the sequence it returns names the answer.</summary>
public interface IMayorWire
{
    uint Send(Online.MayorAskKind kind, int siteX, int siteZ, int baseRevision, World.Features.VillageEdit plan);
}
