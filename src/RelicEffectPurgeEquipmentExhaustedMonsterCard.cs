using System.Collections;
using System.Collections.Generic;

public sealed class RelicEffectPurgeEquipmentExhaustedMonsterCard : RelicEffectBase, IOnMonsterCardReturnedRelicEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    /// <summary>
    /// For each piece of equipment on the returning character, purges that card and waits for the
    /// purge to finish. It notifies the relic manager after each one, so three pieces of equipment
    /// give three notifications.
    /// </summary>
    public IEnumerator OnMonsterCardReturned(OnMonsterCardReturnedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // A copy of the list is walked because purging can change the equipment.
        List<CardState> equipment = new List<CardState>(relicEffectParams.character.GetEquipment());
        for (int i = 0; i < equipment.Count; i++)
        {
            CardState equipmentCard = equipment[i];
            yield return coreGameManagers.GetCardManager().PurgeCard(equipmentCard);
            NotifyRelicTriggered(relicEffectParams.relicManager);
        }
    }
}
