/*
 * Permanently changes the pyre's attack in the save by the integer parameter, which may be
 * negative, then refreshes it. The effect does nothing when there is no save manager or while in
 * preview mode.
 */
using System.Collections;
using UnityEngine;

public class CardEffectPermanentlyAdjustPyreAttack : CardEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions() => new PropDescriptions
    {
        {
            CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), 
            new PropDescription("Increase Pyre Attack")
        }
    };

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        var saveManager = coreGameManagers.GetSaveManager();
        // Checked before any change, so a preview never alters the saved attack.
        if (saveManager == null || saveManager.PreviewMode) { yield break; }

        var addAmount = cardEffectState.GetParamInt();
        saveManager.AdjustPyreAttack(addAmount);

        // these methods have their own event listeners, no need to fire events from them.
        saveManager.RefreshPyreAttack();

        yield break;
    }
}
