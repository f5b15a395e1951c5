/// <summary>
/// Stored as one byte in replays, so values must not change and must stay at or below 255; 4 is
/// unused.
/// </summary>
public enum ReplayEntryType : byte
{
    None = 0,
    ClickMapNode = 1,
    ClickBattleNode = 2,
    ChooseMapSide = 3, // (Left/Right)
    StartBattle = 5,
    EndTurn = 6, // Can include a click on a room/slot target
    PlayCard = 7,
    PlayAbility = 8, // Can include a click on a room/slot target
    CardDraftChoice = 9,
    RelicDraftChoice = 10,
    ChampionUpgradeChoice = 11,
    EndlessMutatorChoice = 12,
    MerchantButtonPurge = 13,
    MerchantButtonReroll = 14,
    MerchantButtonMerge = 15,
    MerchantButtonBuyEnhancer = 16,
    MerchantButtonBuyCard = 17,
    ChooseCardInDeck = 18,
    ChooseCardApplyUpgrade = 19,
    ChooseCardPurge = 20,
    ChooseCardDuplicate = 21,
    ChooseCardMerge = 22,
    ChooseCardPurify = 23,
    CheatCommand = 24,
    ChooseCardSelection = 25, // Choose card from trait pool or other generic card list
    HandSelectionCard = 26, // Performing hand selection card
    DragonsHoardConfirm = 27,
    StoryChoiceButton = 28,
    ElixirDraftChoice = 29,
    /// <summary>
    /// A replay run in tests must end with this entry.
    /// </summary>
    GameOver = 30, // Testing will fail if replay finished without outcome
    MerchantButtonBuyRelic = 31,
    AbandonRun = 32,
    BuildChanged = 33,
    RewardScreenChoice = 34,
    MerchantButtonDuplicate = 35,
    DragonsHoardCancel = 36,
    MerchantButtonDeployableUpgrade = 37,
    Language = 38,
    /// <summary>
    /// Written only while generating test scenarios.
    /// </summary>
    IndirectlyPlayCard = 39,  // Used for test scenario generation only, to store indirect played
    NoEntries = 40,
    RecastPlayCard = 41,
    HandSelectionDone = 42, // Indicates the player is done with hand selection cards.
    RegionChoice = 43,
    PlayRoomAbility = 44,
    SoulDraftChoice = 45,
    ForgeOnPlayCard = 46,
    ReassignSoul = 47,
    ForgeEndOfCombatTurn = 48,
}
