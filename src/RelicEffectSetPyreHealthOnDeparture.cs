/*
 * When leaving a destination, sets the pyre's health to a fixed configured value. It does this by
 * applying the difference from the current health through the save manager, then announces that
 * the relic triggered.
 */
using UnityEngine.Serialization;

public sealed class RelicEffectSetPyreHealthOnDeparture : RelicEffectBase, IDepartDestinationRelicEffect
{
    private int pyreHealth;
        
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {
                RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt),
                new PropDescription("Health Amount", "")
            }
        };
    }

    public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, srcRelicData, relicEffectData);
        pyreHealth = relicEffectData.GetParamInt();
    }
        
    public bool TestEffect(RelicEffectParams relicEffectParams)
    {
        // A configured amount of zero disables the effect.
        return pyreHealth != 0;
    }

    public void ApplyEffect(RelicEffectParams relicEffectParams)
    {
        int currentHp = relicEffectParams.saveManager.GetTowerHP();
        // Adjusting by the difference lands exactly on the target: current 25 with target 10 gives
        // −15, and current 5 gives +5.
        int diff = pyreHealth - currentHp;
        relicEffectParams.saveManager.AdjustTowerHP(diff);
        
        NotifyRelicTriggered(relicEffectParams.relicManager);
    }
}
