/*
 * Copies every effect trigger of the parent card onto each target character. Without a parent card
 * or a trigger list, the effect logs an error and stops. ParamBool, the editor's "No Count
 * Modifiers Allowed" option, is passed on every AddTrigger call. TestEffect requires at least one
 * target.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix.Logging;

[SearchWindowPath("Triggers")]
public sealed class CardEffectAddTrigger : CardEffectBase
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool),
				new PropDescription("No Count Modifiers Allowed", "Added trigger ignores effects from artifacts that amplify trigger counts")
			}
		};
	}

	public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
	{
		// The null-conditional makes a missing parent card take the same error path as a missing
		// trigger list.
		List<CharacterTriggerData> effectTriggers = cardEffectState.GetParentCardState()?.GetEffectTriggers();
		if (effectTriggers == null)
		{
			Log.Error(LogGroups.Gameplay, "No trigger data has been defined for CardEffectAddTrigger.", LogOptions.None);
			yield break;
		}
		bool paramBool = cardEffectState.GetParamBool();
		// Each target gets each trigger, so 2 targets and 3 triggers give 6 AddTrigger calls. An
		// empty trigger list adds nothing and logs nothing.
		for (int i = 0; i < cardEffectParams.targets.Count; i++)
		{
			for (int j = 0; j < effectTriggers.Count; j++)
			{
				// Triggers are appended rather than prepended, with an icon, an empty string and 0
				// passed unchanged each time.
				cardEffectParams.targets[i].AddTrigger(effectTriggers[j], "", displayIcon: true, prepend: false, 0, paramBool);
			}
		}
	}

	public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
	{
		return cardEffectParams.targets.Count > 0;
	}
}
