/*
 * A separate set from the behaviour phases: it adds Stunned and Idle and has no CarryHead or
 * Cooldown.
 */
namespace RenraVo;

internal enum BrackenVisualState
{
    Spawn,
    Stalk,
    Evade,
    Anger,
    Kill,
    Stunned,
    Idle
}
