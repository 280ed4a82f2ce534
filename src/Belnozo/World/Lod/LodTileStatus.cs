namespace Belnozo.World.Lod;

/// <summary>Where a tile is on its way from a request to a pixel on the map.</summary>
public enum LodTileStatus { Queued, Building, ReadyToUpload, Uploaded, Dirty }
