/// <summary>
/// Classifies trigger values for callers. Five moon-related triggers count as moon-phase triggers:
/// OnMoonPhaseShift, OnMoonLit, OnMoonShade and the two lost variants. Four hatch or corruption
/// triggers count as charged-echo triggers, and every other value returns false for both checks.
/// The allowed team type is Heroes alone for OnAnyHeroDeathOnFloor, and the combined Heroes |
/// Monsters flag for every other trigger, including OnAnyMonsterDeathOnFloor.
/// </summary>
public static class CharacterTriggerDataExtensions
{
    public static bool GetIsMoonPhaseShiftTrigger(this CharacterTriggerData.Trigger paramTrigger)
    {
        switch (paramTrigger)
        {
            case CharacterTriggerData.Trigger.OnMoonPhaseShift:
            case CharacterTriggerData.Trigger.OnMoonLit:
            case CharacterTriggerData.Trigger.OnMoonShade:
            case CharacterTriggerData.Trigger.OnMoonlitLost:
            case CharacterTriggerData.Trigger.OnMoonshadeLost:
                return true;
            default:
                return false;
        }
    }

    public static bool GetIsChargedEchoTrigger(this CharacterTriggerData.Trigger paramTrigger)
    {
        switch (paramTrigger)
        {
            case CharacterTriggerData.Trigger.OnHatched:
            case CharacterTriggerData.Trigger.OnRemoveHatch:
            case CharacterTriggerData.Trigger.CorruptionAdded:
            case CharacterTriggerData.Trigger.CardCorruptPlayed:
                return true;
            default:
                return false;
        }
    }

    public static Team.Type GetAllowedTeamTypes(this CharacterTriggerData.Trigger paramTrigger)
    {
        if (paramTrigger == CharacterTriggerData.Trigger.OnAnyHeroDeathOnFloor)
        {
            return Team.Type.Heroes;
        }
        return Team.Type.Heroes | Team.Type.Monsters;
    }
}
