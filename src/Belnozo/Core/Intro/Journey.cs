namespace Belnozo.Core.Intro;

public static class Journey
{
}
