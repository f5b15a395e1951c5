/*
 * When a unit of the target team and subtype enters play, counts the visible cards in a configured
 * pile and applies the configured upgrade to that unit once for each full threshold of cards.
 * Initialize must run first, since it sets the pile, the threshold, the team and the upgrade
 * state.
 */
using System.Collections;

public sealed class RelicEffectAddUnitUpgradePerPile : RelicEffectBase
{
    private CardPile pileType;
    private int _statCountPerUpgrade;
    private Team.Type targetTeam;
    private SubtypeData characterSubtype = SubtypeData.None;
    private CardUpgradeData cardUpgradeData;
    /// <summary>
    /// Set up once in Initialize and applied repeatedly to each qualifying unit.
    /// </summary>
    private CardUpgradeState upgradeState = new();

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {            
        var paramList = new PropDescriptions();
        // The enum type lets the editor present this integer as a card pile.
        paramList[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamMinInt)] = new PropDescription("Target Card Pile", "Pile to Count cards from", typeof(CardPile));
        paramList[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamMaxInt)] = new PropDescription("Pile Count Threshold", "Ex: 10 = Add One Upgrade every 10 cards");
        paramList[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam)] = new PropDescription("Target Team");
        paramList[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacterSubtype)] = new PropDescription("Required Subtype");
        paramList[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData)] = new PropDescription("Upgrade to Apply");
        
        return paramList;
    }
    
    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        // The stored integer is read back as a pile value.
        pileType = (CardPile)relicEffectData.GetParamMinInt();
        _statCountPerUpgrade = relicEffectData.GetParamMaxInt();
        // A None team setting falls back to both teams.
        targetTeam = relicEffectData.GetParamSourceTeam() != Team.Type.None
            ? relicEffectData.GetParamSourceTeam()
            : Team.Type.Heroes | Team.Type.Monsters;
        characterSubtype = relicEffectData.GetParamCharacterSubtype();
        cardUpgradeData = relicEffectData.GetParamCardUpgradeData();
        upgradeState.Setup(cardUpgradeData);
    }
    
    public override IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
    {
        if (targetTeam.HasFlag(character.GetTeamType()) && character.GetCharacterManager().DoesCharacterPassSubtypeCheck(character, characterSubtype))
        {
            CardManager cardManager = coreGameManagers.GetCardManager();
            SaveManager saveManager = coreGameManagers.GetSaveManager();
            
            // Counts only the pile's visible cards, as CardPileHelper reports them.
            int visibleCardCount = CardPileHelper.GetVisibleCardCount(pileType, cardManager, saveManager);
            
            // Calculate total to add.
            int totalUpgradeCount = _statCountPerUpgrade > 0 ? visibleCardCount / _statCountPerUpgrade : 0;
            
            for (int upgradeNum = 0; upgradeNum < totalUpgradeCount; ++upgradeNum)
            {
                // Each pass applies the same upgrade state once more, waiting for it to finish.
                yield return character.ApplyCardUpgrade(upgradeState);
            }
        }
    }
}
