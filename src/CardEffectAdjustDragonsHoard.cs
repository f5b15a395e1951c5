/*
 * Changes the Dragons Hoard value by an amount fixed at Setup, shows a signed notification and VFX
 * on a chosen character, then yields the save manager's adjustment. Setup stores GetIntInRange
 * once, so every apply uses that stored value until Setup runs again. TestEffect allows play only
 * while the tower still has HP.
 */
using LansaLix;
using System;

[SearchWindowPath("Misc")]
public sealed class CardEffectAdjustDragonsHoard : CardEffectBase, IDragonsHoardCardEffect
{
	public override bool CanPlayAfterBossDead { get { return true; } }
	public override bool CanApplyInPreviewMode { get { return true; } }

	private const CombatManager.Phase instantApplyPhase = CombatManager.Phase.MonsterTurn;

	private int dragonsHoardChange = 0;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions()
		{
			{ CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Dragons Hoard Amount", "Can be negative") },
			{ CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.UseIntRange), new PropDescription("Use Range For Dragons Hoard Amount", "") },
			{ CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMinInt), new PropDescription("Min Dragons Hoard Amount", "Can be negative") },
			{ CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMaxInt), new PropDescription("Max Dragons Hoard Amount", "Can be negative") },
			{ CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMultiplier), new PropDescription("Range Multiplier", "") },
		};
	}

	string GetNotificationText()
	{
		// The sign is chosen here and the absolute value is formatted, so -4 shows as "-4" and 0
		// shows as "+0".
		string notificationFormat = dragonsHoardChange < 0 ? "-{0}<sprite name=\"DragonsHoard\">" : "+{0}<sprite name=\"DragonsHoard\">";
		return string.Format(notificationFormat, Math.Abs(dragonsHoardChange));
	}

	public override void Setup(CardEffectState cardEffectState)
	{
		base.Setup(cardEffectState);
		// The range settings (UseIntRange, min, max, multiplier) are resolved inside
		// GetIntInRange. The result is kept for both the notification text and the adjustment.
		dragonsHoardChange = cardEffectState.GetIntInRange();
	}

	public override System.Collections.IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
	{
		// Even though preview mode is allowed, nothing is shown or changed while the save manager
		// is in preview.
		if (coreGameManagers.GetSaveManager().PreviewMode)
		{
			yield break;
		}
		if (cardEffectState != null && cardEffectParams != null)
		{
			// The feedback target defaults to the triggered character, else the self target. Kill
			// and death triggers switch to the dying character, and discard triggers with targets
			// switch to the first target.
			var characterForFeedback = cardEffectParams.cardTriggeredCharacter ?? cardEffectParams.selfTarget;

			if (cardEffectParams.triggerType == CardTriggerType.OnKill || cardEffectState.GetParamTrigger() == CharacterTriggerData.Trigger.OnDeath)
			{
				characterForFeedback = cardEffectParams.dyingCharacter;
			}
			else if (cardEffectParams.triggerType == CardTriggerType.OnDiscard && cardEffectParams.targets.Count > 0)
			{
				characterForFeedback = cardEffectParams.targets[0];
			}

			// If no character resolves, the visuals are skipped but the hoard is still adjusted.
			if (characterForFeedback != null)
			{
				characterForFeedback.ShowNotification(GetNotificationText(), PopupNotificationUI.Source.General);
				characterForFeedback.GetCharacterUI().ShowEffectVFX(characterForFeedback, cardEffectState.GetAppliedVFX(), cardEffectParams.appliedVfxId, CharacterUI.EffectVfxReason.None);
			}
			yield return coreGameManagers.GetSaveManager().AdjustDragonsHoard(dragonsHoardChange, coreGameManagers);
		}
	}

	public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
	{
		// The effect can be played only while tower HP is above zero.
		return coreGameManagers.GetPlayerManager().GetTowerHP() > 0;
	}
}
