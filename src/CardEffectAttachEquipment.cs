/*
 * A card effect that, when there is a played card, equips it on every target in turn, finishing
 * each AddEquipment coroutine before starting the next.
 */
using System.Collections;

/// <summary>
/// Equips the played card on each target: the unit takes the upgrades the card's effects carry
/// (see CharacterState.AddEquipment).
/// </summary>
[SearchWindowPath("Equipment")]
public sealed class CardEffectAttachEquipment : CardEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            [CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardUpgradeData)] = new PropDescription("Equipment Upgrade"),
        };
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        // The effect is usable only with at least one target and an upgrade set in its param.
        return cardEffectParams.targets.Count > 0 && cardEffectState.GetParamCardUpgradeData() != null;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        if (cardEffectParams.playedCard == null)
        {
            // Without a played card there is nothing to equip, so no target is touched.
            yield break;
        }
        foreach (CharacterState target in cardEffectParams.targets)
        {
            yield return target.AddEquipment(cardEffectParams.playedCard, coreGameManagers, false);
        }
    }
}
