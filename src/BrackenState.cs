/*
 * Lists the Bracken behaviour phases, from spawn intro to cooldown.
 */
namespace RenraVo;

internal enum BrackenState
{
    SpawnIntro,
    Stalk,
    Evade,
    Anger,
    Kill,
    CarryHead,
    Cooldown
}
