/*
 * Tells the combat manager to force relentless; the effect is barred from preview mode.
 */
using System.Collections;
using System.Collections.Generic;

public class CardEffectForceRelentless : CardEffectBase
{
	public override bool CanApplyInPreviewMode
	{
		get
		{
			return false;
		}
	}

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return PropDescriptions.DisplayNone;
	}

	public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
	{
		// The effect has no parameters and no target check; it delegates everything to the combat
		// manager and finishes in one step.
		coreGameManagers.GetCombatManager().ForceRelentless();
		yield break;
	}
}
