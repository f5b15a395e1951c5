using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Purges every equipment card on the returned monster, notifying once per card.
/// </summary>
public sealed class RelicEffectPurgeEquipmentExhaustedMonsterCard : RelicEffectBase, IOnMonsterCardReturnedRelicEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    public IEnumerator OnMonsterCardReturned(OnMonsterCardReturnedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Count and list are reread each pass because purging can change the equipment.
        for (int i = 0; i < relicEffectParams.character.GetEquipment().Count; i++)
        {
            CardState equipmentCard = relicEffectParams.character.GetEquipment()[i];
            yield return coreGameManagers.GetCardManager().PurgeCard(equipmentCard);
            NotifyRelicTriggered(relicEffectParams.relicManager);
        }
    }
}
