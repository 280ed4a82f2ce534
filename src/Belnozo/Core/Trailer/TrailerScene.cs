namespace Belnozo.Core.Trailer;

public sealed class TrailerScene
{
}
