namespace Belnozo.Core;

public sealed class TitleStage
{
}
