/*
 * Spends gold to cancel damage dealt to the pyre. When positive damage arrives and the player
 * holds at least the configured amount of gold, that gold is deducted and the damage becomes zero.
 * Initialize sets Currency to Gold, so the gold branch is the path that runs.
 */
using UnityEngine;

public sealed class RelicEffectCurrencyForPyreDamage : RelicEffectBase, ITowerDamageTakenModifiedRelicEffect
{
    int amountToBlockDamage;
    int lastDamageAmount;
    public MerchantData.Currency Currency { get; private set; }
    public override bool CanApplyInPreviewMode => true;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = new PropDescriptions();
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool)] = new PropDescription(name: "DEPRECATED MT1 DLC - IGNORE");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription(name: "Currency Amount");
        return propDescriptions;
    }

    public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, srcRelicData, relicEffectData);
        Currency = MerchantData.Currency.Gold;
        amountToBlockDamage = relicEffectData.GetParamInt();
    }

    public int ApplyModifiedDamage(int previousDamage, RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        int newDamage = previousDamage;
        // Zero or negative damage passes through without spending gold.
        if (newDamage <= 0)
        {
            return newDamage;
        }

        SaveManager saveManager = coreGameManagers.GetSaveManager();

        // Gold
        if (Currency == MerchantData.Currency.Gold &&
            saveManager.GetGold() >= amountToBlockDamage)
        {
            // Example: damage 5, gold 30 and a cost of 10 leave 20 gold and 0 damage. With only 5
            // gold, the damage stays 5 and no gold is spent.
            saveManager.AdjustGold(-amountToBlockDamage);

            NotifyRelicTriggered(coreGameManagers.GetRelicManager(), coreGameManagers.GetRoomManager().GetPyreRoom());
            newDamage = 0;
        }

        return newDamage;
    }
}
