using System;
using System.IO;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.World;
using Belnozo.Core.Intro;

namespace Belnozo.Core;

public sealed partial class Game
{

    private void ResetIncident()
    {
        _incident = null;
        // The HUD can be null here, so only the run is cleared then.
        if (_hud != null) _hud.QuestMarkAt = null;
    }

    /// <summary>
    /// After a continue. Nothing of the scene survives a save, so the run is rebuilt at the stage the quest log says
    /// the player has got to.
    /// </summary>
    private void RestoreIncident()
    {
        // Order matters: finished beats on, and the marked stage only comes back when the previous
        // quest is done and nothing else is active.
        _incident = _quests.Finished(Quests.ItWasAnAmbushId)
            ? new IncidentRun(IncidentStage.Done)
            : _quests.IsOn(Quests.ItWasAnAmbushId)
                ? new IncidentRun(IncidentStage.Report)
                : _quests.Finished(Quests.BackOnYourFeetId) && _quests.Active == null
                    ? new IncidentRun(IncidentStage.Marked)
                    : null;
    }

    /// <summary>
    /// The row that starts the incident - offered while it is only marked, the journey is over and the ambushed
    /// wagon is within reach. Null otherwise.
    /// </summary>
    private (string, Action)? IncidentUse(JourneyRun? journey)
    {
        if (_incident is not { Stage: IncidentStage.Marked } run
            || journey is not { Stage: JourneyStage.Done, Wagon: { } wagon, Ambush: { } ambush })
        {
            return null;
        }
        // A default stop means the ambush never got a position. The 3.2 m is measured on the flat
        // from the wagon.
        if (ambush.Stop == default || WolfPack.FlatMetres(wagon.Position, _player.Position) > 3.2f) return null;
        return ("SEE TO THE BODIES  E", () => BeginTheIncident(run, journey, ambush));
    }

}
