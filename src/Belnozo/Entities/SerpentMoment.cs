namespace Belnozo.Entities;

/// <summary>
/// One sampled moment of the serpent's attack: whether it is alive, its mob state, its windup and recover marks, the blow
/// index, the clip it plays with its progress, the reach it asks for in metres and its lift.
/// </summary>
public readonly record struct SerpentMoment(bool Alive, MobState State, float Windup, float Recover, int Blow, string Clip, float ClipProgress,
                                            float ReachMetres, float Lift = 0);
