/*
 * Holds string constants that name sound cues, plus three tag strings. Because they are const,
 * each value is copied into the reading code at compile time, so callers in other assemblies keep
 * an old value until they are rebuilt. The strings follow loose prefixes, Combat_ for combat cues
 * and UI_ for interface cues, while a few, such as Cast and Reserve, have none.
 */
using UnityEngine;

public static class SoundCueNames
{
    public const string CardCast = "Cast";
    public const string CardPlay = "Play";
    /// <summary>
    /// Name and value differ here, since CardUnplayed holds "Reserve", so trace a cue by its value,
    /// not by the field name.
    /// </summary>
    public const string CardUnplayed = "Reserve";
    public const string CardUnitAbility = "UnitAbility";

    // VFX Extension
    public const string VFXTrigger = "Triggered";

    /// <summary>
    /// Character combat cues share the Combat_ prefix, and the boss variants add Boss after it, as
    /// in Combat_BossSpellPrep.
    /// </summary>
    public const string CharacterCombatDeath = "Combat_Death";
    public const string CharacterCombatDash = "Combat_Dash";
    public const string CharacterCombatAttack = "Combat_Attack";
    public const string CharacterCombatAttackPrep = "Combat_AttackPrep";
    public const string CharacterCombatResolve = "Combat_Resolve";
    public const string CharacterCombatSpawn = "Combat_Spawn";
    public const string CharacterCombatOnHit = "Combat_OnHit";
    public const string CharacterCombatDespawn = "Combat_Despawn";
    public const string CharacterBossCombatSpellPrep = "Combat_BossSpellPrep";
    public const string CharacterBossCombatSpellCast = "Combat_BossSpellCast";
    public const string CharacterBossCombatMovement = "Combat_BossMovement";
    public const string CharacterBossCombatTransition = "Combat_BossTransition";

    /// <summary>
    /// General combat effect cues also use Combat_; CombatTrainDamage holds Combat_TrainTakeDamage.
    /// </summary>
    public const string CombatHeal = "Combat_Heal";
    public const string CombatAscend = "Combat_Ascend";
    public const string CombatBuff = "Combat_Buff";
    public const string CombatDebuff = "Combat_Debuff";
    public const string CombatTrainDamage = "Combat_TrainTakeDamage";

    public const string TrainIdleLoop = "TrainIdleLoop";

    public const string PlayCardDeal = "UI_PlayCardDeal";
    public const string PlayCardShuffle = "UI_PlayCardShuffle";
    public const string PlayCardSelect = "UI_PlayCardSelect";
    /// <summary>
    /// PlayCard ("UI_PlayCard") is a different cue from CardPlay ("Play") despite the similar
    /// names.
    /// </summary>
    public const string PlayCard = "UI_PlayCard";
    public const string EndTurn = "UI_EndTurn";
    public const string PlayButtonSelectedHud = "UI_PlayButtonSelected_HUD";
    public const string PlayInvalidCard = "UI_PlayInvalidCard";
    /// <summary>
    /// The click cues form five weights (VeryLight, Light, Normal, Heavy and VeryHeavy), where
    /// Normal is the bare UI_Click.
    /// </summary>
    public const string PlayButtonSelectedVeryLight = "UI_ClickVeryLight";
    public const string PlayButtonSelectedLight = "UI_ClickLight";
    public const string PlayButtonSelectedNormal = "UI_Click";
    public const string PlayButtonSelectedHeavy = "UI_ClickHeavy";
    public const string PlayButtonSelectedVeryHeavy = "UI_ClickVeryHeavy";
    /// <summary>
    /// Cancel cues have four weights and no VeryHeavy; the normal weight is the bare UI_Cancel.
    /// </summary>
    public const string ButtonCancelVeryLight = "UI_CancelVeryLight";
    public const string ButtonCancelLight = "UI_CancelLight";
    public const string ButtonCancel = "UI_Cancel";
    public const string ButtonCancelHeavy = "UI_CancelHeavy";
    public const string StartGame = "UI_StartGame";
    /// <summary>
    /// Highlight cues also have four weights, but the normal one is spelled out as
    /// UI_HighlightNormal.
    /// </summary>
    public const string ButtonHighlightVeryLight = "UI_HighlightVeryLight";
    public const string ButtonHighlightLight = "UI_HighlightLight";
    public const string ButtonHighlightNormal = "UI_HighlightNormal";
    public const string ButtonHighlightHeavy = "UI_HighlightHeavy";
    public const string Purchase = "UI_Purchase";
    public const string Prepurchase = "UI_Prepurchase";
    public const string SliderClickHandle = "UI_ClickSliderHandle";
    public const string MainMenuSettingsOpen = "UI_Click_MainMenuOpen";
    public const string ChallengePyreHeartSelect = "UI_Click_PyreHeartSelect";
    /// <summary>
    /// StandardRunWonCelebration holds "UI_PyreIgnite", another case where the value does not echo
    /// the name.
    /// </summary>
    public const string StandardRunWonCelebration = "UI_PyreIgnite";
    public const string SoulSaviorRegionUnlocked = "UI_Overworld_SoulSaviorBossCleared";
    public const string SoulSaviorRunWonCelebration = "UI_WonSoulSaviorRun";
    public const string RoomScroll = "UI_RoomScroll";
    public const string BattleIntro = "UI_BattleIntroStart";
    /// <summary>
    /// The battle stingers carry no UI_ prefix, and the credits and FTUE cues use their own
    /// Credits_ and FTUE_ prefixes.
    /// </summary>
    public const string BattleWinStinger = "BattleWinStinger";
    public const string BattleLoseStinger = "BattleLoseStinger";
    public const string CreditsStart = "Credits_Start";
    public const string FtueDialogOpen = "FTUE_DialogOpen";

    /// <summary>
    /// The forge point cues share the UI_ForgePoints_ stem.
    /// </summary>
    public const string ForgePointsIncrease = "UI_ForgePoints_Increase";
    public const string ForgePointsSpendNormal = "UI_ForgePoints_Spend_Normal";
    public const string ForgePointsToggleOff = "UI_ForgePoints_ToggleOff";
    public const string ForgePointsToggleOn = "UI_ForgePoints_ToggleOn";

    /// <summary>
    /// The tag values differ in casing (cardselect, battle_end, OutpostLoop), so copy them exactly
    /// as written.
    /// </summary>
    public const string TagCardSelect = "cardselect";
    public const string TagBattleEndStingers = "battle_end";
    public const string TagOutpostLoop = "OutpostLoop";
}
