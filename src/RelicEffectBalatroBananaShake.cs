/*
 * At the end of combat, and never in preview mode, only records a trigger attempt with the relic
 * manager. It changes no game state itself, and its test step always passes.
 */
using System.Collections;

public sealed class RelicEffectBalatroBananaShake : RelicEffectBase, ITurnPhaseEndOfCombatRelicEffect
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return PropDescriptions.DisplayNone;
	}

	public bool TestEffectEndOfCombat
	(
		EndOfTurnRelicEffectParams relicEffectParams,
		ICoreGameManagers coreGameManagers
	)
	{
		return true;
	}

	public IEnumerator ApplyEffectEndOfCombat
	(
		EndOfTurnRelicEffectParams relicEffectParams,
		ICoreGameManagers coreGameManagers
	)
	{
		SaveManager saveManager = coreGameManagers.GetSaveManager();
		RelicManager relicManager = coreGameManagers.GetRelicManager();
		if (saveManager.PreviewMode)
		{
			yield break;
		}

		NotifyRelicTriggerAttempted(relicManager);
	}
}
