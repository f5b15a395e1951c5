/// <summary>
/// Identifiers for one-time messages, all with explicit values and NONE at -1. The numbers are not
/// contiguous: 7, 9, 11, 15 and 48 are skipped, and SoulSaviorDifficultyIntro at 49 comes just
/// before the block that starts at 50.
/// </summary>
public enum OneTimeMessage
{
    NONE = -1,
    EndTurnWithoutPlayingChampion = 0,
    PyreIntro = 1,
    EnemyMovementIntro = 2,
    BigBossIntro = 3,
    FirstMonsterPlayed = 4,
    RelentlessIntro = 5,
    ExhaustIntro = 6,
    SpeedUpCombat = 8,
    TriggerUnit = 10,
    BattlePreviewIntro = 12,
    Welcome = 13,
    TrialIntro = 14,
    FullRoomSituation = 16,
    Capacity = 17,
    Credits = 18,
    ChargedEchoesCapacity = 19,
    FirstWurmkinPlayed = 20,
    SeenIntroFmv = 21,
    RunSetupIntro = 22,
    StartEndless = 23,
    UnlockedFirstCosmetic = 24,
    UnlockedPortalRuns = 25,
    UnlockedFirstPyreHeart = 26,
    DragonsHoard = 27,
    MoonPhase = 28,
    UnitAbilities = 29,
    EquipmentCard = 30,
    TrainRoomCard = 31,
    StorySpoiler = 32,
    StoryProgressCriteria = 33,
    DragonHoardRewards = 34,
    DeploymentPhase = 35,
    Undo = 36,
    DemoStoryProgressCriteria = 37,
    FirstTimeSettings = 38,
    CardDown = 39,
    CardRoomTargetingMove = 40,
    TitanTrialIntro = 41,
    UnitAbilityReplace = 42,
    VisitEchoesTabPage = 43,
    SoulReassign = 44,
    ForgePoints = 45,
    SoulSaviorIntro = 46,
    SoulsMenuIntro = 47,
    SoulSaviorDifficultyIntro = 49,

    // Do not reuse a number, because these may already have been viewed by users.
    SoulCardDuplicationWarningDeckScreen = 50,
	SoulCardDuplicationWarningBattle = 51,
	
	/// <summary>
	/// The three region selection intros take consecutive values 52 to 54, the highest in use, so a
	/// new message would start at 55.
	/// </summary>
	SoulsRegionSelectionIntro1 = 52,
	SoulsRegionSelectionIntro2 = 53,
	SoulsRegionSelectionIntro3 = 54,
}
