/*
 * Changes the tower's HP by a fixed amount whenever a card that will exhaust is played.
 * TestEffectOnCardPlayed scans the played card's traits for an exhaust trait that reports it will
 * exhaust on this play. ApplyEffectOnCardPlayed then notifies the relic and adjusts tower HP by
 * the configured signed amount.
 */
using System.Collections;
using I2.Loc;
using UnityEngine;

public sealed class RelicEffectHealthChangeOnExhaust : RelicEffectBase, ICardPlayedRelicEffect, IRelicEffect, IExhaustRelicEffect
{
	private int healthChange;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("HP Change")
		};
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		// This value is signed: positive heals the tower and negative damages it.
		healthChange = relicEffectData.GetParamInt();
	}

	public override string GetActivatedDescription()
	{
		string relicActivatedKey = _srcRelicData.GetRelicActivatedKey();
		// Without a translation for the key, no activation text is shown.
		if (!relicActivatedKey.HasTranslation())
		{
			return string.Empty;
		}
		// The absolute value is formatted, so a change of -3 shows as 3; the sign is left for the
		// localized text to convey.
		return string.Format(relicActivatedKey.Localize(), Mathf.Abs(healthChange));
	}

	public bool TestEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		// A missing params object or card counts as no match rather than an error.
		if (relicEffectParams == null || relicEffectParams.cardState == null)
		{
			return false;
		}
		foreach (CardTraitState traitState in relicEffectParams.cardState.GetTraitStates())
		{
			// The check returns true at the first exhaust trait that will exhaust; other trait
			// types are skipped.
			if (traitState is CardTraitExhaustState cardTraitExhaustState && cardTraitExhaustState.WillExhaustOnNextPlay(relicEffectParams.cardState, relicEffectParams.relicManager))
			{
				return true;
			}
		}
		return false;
	}

	public IEnumerator ApplyEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		RelicManager relicManager = relicEffectParams.relicManager;
		PlayerManager playerManager = coreGameManagers.GetPlayerManager();
		NotifyRelicTriggered(relicManager);
		// Applied as is, so a negative value damages the tower and triggers the damage-taken
		// relic effects.
		playerManager.AdjustTowerHP(healthChange, triggerDamageTakenRelicEffects: true);
		yield break;
	}
}
