/*
 * Named values for arena phases, fight rules, slot visibility and mode, participant kinds, teams
 * and victory types.
 */
namespace RimColosseum
{
    public enum ArenaPhase
    {
        Idle,
        Assemble,
        Escort,
        Delay,
        Fight,
        Excitement,
        Cooldown,
        Resolution
    }

    public enum ArenaRule
    {
        Civilized,
        Downed,
        Fatal
    }

    /// <summary>
    /// The three values match the settings radio buttons; BuildMenuOnly is the default.
    /// </summary>
    public enum ArenaSlotVisibility
    {
        AlwaysHidden,
        BuildMenuOnly,
        AlwaysVisible
    }

    public enum ArenaSlotMode
    {
        Mobile,
        Pinned,
        Immobile
    }

    public enum ArenaParticipantType
    {
        Colonist,
        Prisoner,
        Animal,
        Guest
    }

    public enum ArenaTeam
    {
        Red,
        Blue,
        White
    }

    public enum ArenaVictoryType
    {
        PainOut,
        Downed,
        Killed
    }
}
