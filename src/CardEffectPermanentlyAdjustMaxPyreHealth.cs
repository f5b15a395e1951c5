using System.Collections;
using UnityEngine;

public class CardEffectPermanentlyAdjustMaxPyreHealth : CardEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions() => new PropDescriptions
    {
        {
            CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), 
            new PropDescription("Increase Pyre Health Amount")
        }
    };

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        var saveManager = coreGameManagers.GetSaveManager();
        // The change is written to the save, so it is skipped in preview and when there is no save
        // manager.
        if (saveManager == null) { yield break; }
        if (saveManager.PreviewMode) { yield break; }

        var addAmount = cardEffectState.GetParamInt();
        saveManager.AdjustTowerMaxHP(addAmount);
        // Raising max also heals by the same amount, e.g. 30/40 with +5 becomes 35/45.
        if (addAmount > 0)
        {
            // Only heal up if we're increasing
            saveManager.AdjustTowerHP(addAmount);

            //Set the property for the Bone Dog specific run stat if the card played was the Bone Dog card
            if (cardEffectParams.playedCard?.GetCardDataID() == coreGameManagers.GetAllGameData().GetRunStatsData().GetBoneDogCard().GetID())
            {
                saveManager.IncrementRunStat(RunStat.StatType.BoneDogPyreHealthGain, addAmount);
            }
        }
        else
        {
            var currentHP = saveManager.GetTowerHP();
            var maxHP = saveManager.GetMaxTowerHP();
            if (currentHP > maxHP)
            {
                var hpDifference = maxHP - currentHP;
                saveManager.AdjustTowerHP(hpDifference);
            }
        }
        
        // these methods have their own event listeners, no need to fire events from them.
        saveManager.RefreshMaxHP(); 

        yield return null;
    }
}
