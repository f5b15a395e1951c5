/// <summary>
/// Adds extra stacks of one configured status whenever that status is applied to a character,
/// through the status-effect-added hooks. Initialize reads the team filter, an add condition and
/// the first entry of the status list. GetStatusEffectStacksToAdd returns the bonus for ordinary
/// applications, while GetStatusEffectStacksToAddDeferred returns it only for applications from a
/// permanent upgrade, so the two paths never both add for the same application. The multiplier
/// hooks leave counts unchanged, and OnStatusEffectAddedApplyAdder only raises the trigger
/// notification.
/// </summary>
public sealed class RelicEffectAddStatusEffectOnStatusApplied : RelicEffectBase, IOnStatusEffectAddedRelicEffect, IRelicEffect, IStatusEffectRelicEffect
{
	/// <summary>
	/// Cast directly from the ParamInt value, so member order is the stored number: None 0,
	/// AddOnlyIfNonZeroStacks 1, AddOnlyOnFirstTimeApplication 2.
	/// </summary>
	public enum AddConditions
	{
		None,
		AddOnlyIfNonZeroStacks,
		AddOnlyOnFirstTimeApplication
	}

	private Team.Type team;

	private int additionalStacks;

	private AddConditions optionalAddConditions;

	/// <summary>
	/// Together with additionalStacks this stays at its initial value when the data lists no
	/// status.
	/// </summary>
	private string statusId = string.Empty;

	public override bool CanApplyInPreviewMode => true;

	public override bool CanShowNotifications => false;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Status Effect Conditions", "Optional filters based on stack counts", typeof(AddConditions)),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam)] = new PropDescription("Target Team"),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamStatusEffects)] = new PropDescription("Status Effects")
		};
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		team = relicEffectData.GetParamSourceTeam();
		optionalAddConditions = (AddConditions)relicEffectData.GetParamInt();
		StatusEffectStackData[] paramStatusEffects = relicEffectData.GetParamStatusEffects();
		// Only the first configured entry is used; any further entries are ignored.
		if (paramStatusEffects.Length != 0)
		{
			statusId = paramStatusEffects[0].statusId;
			additionalStacks = paramStatusEffects[0].count;
		}
	}

	public void OnStatusEffectAddedApplyMultiplier(OnStatusEffectAddedRelicEffectParams relicEffectParams)
	{
	}

	public void OnStatusEffectAddedApplyAdder(OnStatusEffectAddedRelicEffectParams relicEffectParams)
	{
		// The trigger notification is skipped when the status arrives through transferring or
		// multiplying card effects, so only fresh applications show the relic firing.
		if (relicEffectParams.fromEffectType != typeof(CardEffectTransferAllStatusEffects) && relicEffectParams.fromEffectType != typeof(CardEffectMultiplyStatusEffect) && relicEffectParams.fromEffectType != typeof(CardEffectTransferAllStatusEffectsFromUnit))
		{
			NotifyRelicTriggered(relicEffectParams.relicManager, relicEffectParams.characterState);
		}
	}

	public void OnStatusEffectRemoved(OnStatusEffectAddedRelicEffectParams relicEffectParams)
	{
	}

	public int GetModifiedStatusEffectStacksFromMultiplier(StatusEffectStackData statusEffectStackData, CharacterState onCharacter)
	{
		return statusEffectStackData.count;
	}

	public int GetStatusEffectStacksToAdd(StatusEffectStackData statusEffectStackData, CharacterState onCharacter)
	{
		// A team value of 0 disables the team filter, and when onCharacter evaluates false the
		// team check is skipped entirely.
		if (statusEffectStackData.statusId != statusId || (onCharacter && team != 0 && onCharacter.GetTeamType() != team))
		{
			return 0;
		}
		// Permanent-upgrade applications are left to GetStatusEffectStacksToAddDeferred.
		if (statusEffectStackData.fromPermanentUpgrade)
		{
			return 0;
		}
		// With additionalStacks 2: AddOnlyIfNonZeroStacks gives 2 for an incoming count of 3 and 0
		// for a count of 0; AddOnlyOnFirstTimeApplication gives 0 if the character already has the
		// status or onCharacter is false; None gives 2.
		return optionalAddConditions switch
		{
			AddConditions.AddOnlyIfNonZeroStacks => (statusEffectStackData.count > 0) ? additionalStacks : 0,
			AddConditions.AddOnlyOnFirstTimeApplication => (onCharacter && !onCharacter.HasStatusEffect(statusId)) ? additionalStacks : 0,
			_ => additionalStacks,
		};
	}

	/// <summary>
	/// Builds a new single-entry array on each call from the stored id and bonus count.
	/// </summary>
	public StatusEffectStackData[] GetStatusEffects()
	{
		return new StatusEffectStackData[]
		{
			new StatusEffectStackData
			{
				statusId = statusId,
				count = additionalStacks
			}
		};
	}

	/// <summary>
	/// Same status and team filter as GetStatusEffectStacksToAdd, but inverted on
	/// fromPermanentUpgrade, and the add conditions are not consulted here.
	/// </summary>
	public int GetStatusEffectStacksToAddDeferred(StatusEffectStackData statusEffectStackData, CharacterState onCharacter)
	{
		if (statusEffectStackData.statusId != statusId || (onCharacter && team != 0 && onCharacter.GetTeamType() != team))
		{
			return 0;
		}
		if (statusEffectStackData.fromPermanentUpgrade)
		{
			return additionalStacks;
		}
		return 0;
	}
}
