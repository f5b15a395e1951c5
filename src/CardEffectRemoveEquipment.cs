/*
 * Strips all equipment from the targets. The test passes only when at least one target holds any
 * equipment. Applying runs each target's removal coroutine in turn and waits for it to finish
 * before starting the next.
 */
using System.Collections;

[SearchWindowPath("Equipment")]
public class CardEffectRemoveEquipment : CardEffectBase
{
    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        foreach (CharacterState character in cardEffectParams.targets)
        {
            if (character.GetEquipment().Count > 0)
            {
                return true;
            }
        }
        return false;
    }
    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        foreach (CharacterState character in cardEffectParams.targets)
        {
            yield return character.RemoveAllEquipment(coreGameManagers);
        }
    }

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        // No editor parameters are exposed.
        return new PropDescriptions();
    }
}
