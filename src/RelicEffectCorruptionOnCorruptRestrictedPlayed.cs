/*
 * When a card with the CorruptRestricted trait is played, shifts the corruption of the room it was
 * played in by a fixed configured amount. TestEffectOnCardPlayed only checks the card's trait
 * states. ApplyEffectOnCardPlayed notifies the relic manager, resolves the room and asks it to
 * adjust corruption, passing the new value along with the room's maximum.
 */
using System.Collections;
using UnityEngine;

public sealed class RelicEffectCorruptionOnCorruptRestrictedPlayed : RelicEffectBase, ICardPlayedRelicEffect
{
    public override bool CanApplyInPreviewMode => true;
    /// <summary>
    /// Signed change added to the current corruption, so a negative value lowers it.
    /// </summary>
    int corruptionChange;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = new PropDescriptions();
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Corruption Amount");
        return propDescriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        corruptionChange = relicEffectData.GetParamInt();
    }

    public override string GetActivatedDescription()
    {
        string localizationKey = _srcRelicData.GetRelicActivatedKey();
        if(!localizationKey.HasTranslation())
        {
            return string.Empty;
        }

        // Shows only the magnitude, so a configured change of -2 is displayed as 2.
        return string.Format(localizationKey.Localize(), Mathf.Abs(corruptionChange));
    }

    public bool TestEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Missing params or a missing card means the effect does not fire.
        if (relicEffectParams == null || relicEffectParams.cardState == null)
        {
            return false;
        }

        foreach (var trait in relicEffectParams.cardState.GetTraitStates())
        {
            if (trait is CardTraitCorruptRestricted)
            {
                return true;
            }
        }

        return false;
    }

    public IEnumerator ApplyEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        NotifyRelicTriggered(coreGameManagers.GetRelicManager());
        RoomState room = coreGameManagers.GetRoomManager().GetRoom(relicEffectParams.roomIndex);

        // If the played room index gives no room, falls back to the room of the first target that
        // has a spawn point.
        if (room == null && relicEffectParams.targets != null)
        {
            foreach (var target in relicEffectParams.targets)
            {
                if (target.GetSpawnPoint() != null)
                {
                    room = target.GetCurrentRoom();
                }

                if (room != null)
                {
                    break;
                }
            }
        }


        // When no room can be found, corruption is left untouched.
        if (room != null)
        {
            // Example: a current corruption of 3 and a change of -2 give 1.
            int newCorruption = room.GetCurrentCorruption() + corruptionChange;
            yield return room.AdjustCorruption(coreGameManagers.GetCombatManager(),
                                                coreGameManagers.GetRelicManager(),
                                                newCorruption,
                                                room.GetMaxCorruption());
        }
        yield break;
    }
}
