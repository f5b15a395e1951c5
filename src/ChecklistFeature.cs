/// <summary>
/// The kinds of progress that the checklist reports.
/// </summary>
public enum ChecklistFeature
{
    ClassUnlock,
    ClassLevel,
    CovenantRank,
    BestWinStreak,
    ClanComboVictory,
    CardsMastered
}
