namespace LansaLix
{
    /// <summary>
    /// Where a character stands in a dialogue scene.
    /// </summary>
    public enum DialogueSide
    {
        Left,
        MidLeft,
        OffLeft,
        Right,
        MidRight,
        OffRight,
        MidRightFront,
        MidRightUp,
        RightMost,
    }

    /// <summary>
    /// How fast dialogue text is revealed; a player preference.
    /// </summary>
    public enum DialogueSpeed
    {
        Normal,
        Fast,
        Instant,
    }

    /// <summary>
    /// The place in the game where a dialogue slot is shown.
    /// </summary>
    public enum DialogueSlotType
    {
        None,
        GatheringAtThePyre,
        AChanceEncounter,
        CuttersRest,
        TheDistantCliffs,
        TheThirdRail,
        TheVein,
    }

    /// <summary>
    /// The moment that rolls a dialogue from a pool.
    /// </summary>
    public enum DialogueTriggerType
    {
        None,
        MenuConversation1,
        MenuConversation2,
        OptionalOutpostAppearance,
        OptionalRiftStationAppearance,
    }

    /// <summary>
    /// What DialogueCondition checks.
    /// </summary>
    public enum DialogueConditionType
    {
        None,
        CompletedDialogue,
        UnlockedClan,
        ClanLevel,
        NumRunsPlayed,
        WonAtCovenantLevel,
        PreviousRunWasVictory,
        PreviousRunWasDefeat,
        PreviousRunWasTrueFinalBossVictory,
        PreviousRunMainClan,
        PreviousRunMainClanChampion,
        PreviousRunAlliedClan,
    }
}
