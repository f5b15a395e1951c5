/*
 * An effect that does nothing: there are no editor fields, and ApplyEffect ends on its first step.
 */
using System.Collections;

[SearchWindowPath("Status Effects")]
public class CardEffectAddStatusEffectNull : CardEffectBase
{
	// ..................................................................................................................

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return PropDescriptions.DisplayNone;
	}
	// ..................................................................................................................

	public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
	{
		// The iterator finishes at once, so any caller waiting on it continues right away.
		yield break;
	}
	// ..................................................................................................................
}
