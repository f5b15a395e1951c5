/// <summary>
/// The places in the menus where a character can appear with dialogue.
/// </summary>
public enum DialogueSlotType
{
    None,
    TheThirdRail,
    GatheringAtThePyre,
    TheDistantCliffs,
    AChanceEncounter,
    CuttersRest,
    TheVein
}
