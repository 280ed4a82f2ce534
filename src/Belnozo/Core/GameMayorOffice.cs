namespace Belnozo.Core;

public sealed partial class Game
{
    // The steps one turn of the desk is worth online; offline there is no
    // limit.
    int MayorTierSteps => Online ? 1 : int.MaxValue;

    /// <summary>The contractor's office host (P-C1). Offline it is the
    /// single-player host; online the one that speaks to the server.</summary>
    private MayorHostSp? _mayorHost;

    internal IMayorHost? MayorHost => _mayorHost ?? (IMayorHost?)_mayorHostOnline;

    /// <summary>Sets up the Mayor's office host: the single-player one when
    /// offline, which saves the game after the desk's work, then the online
    /// one.</summary>
    private void BeginMayorOffice()
    {
        // Offline work is unlimited per turn and autosaves afterwards, as a manual save: the
        // desk is itself a screen, which would refuse a plain autosave. Online no single-player
        // host exists, so MayorHost falls through to the online one.
        _mayorHost = Online ? null : new MayorHostSp(
            _player, _mayors, _world.Generator,
            isMayor: _boards.MayorOf,
            isStoryTown: IsStoryTown,
            owns: _homes.Owns,
            award: _boards.OnMayorWork,
            save: () => Autosave("THE MAYOR'S DESK", manual: true),
            tierSteps: MayorTierSteps);
        BeginOnlineMayorHost();
        ForgetTheChestPrompt();
    }
}
