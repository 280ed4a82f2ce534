namespace Belnozo.Items;

public static partial class WorldBossSculpt
{
    private sealed partial class Sculptor
    {
        /// <summary>The sides of a rough block that plates may sit on. The front is never plated.</summary>
        [System.Flags]
        private enum Sides
        {
            None = 0,
            Top = 1,
            Left = 2,
            Right = 4,
            Back = 8,
            All = Top | Left | Right | Back,
        }
    }
}
