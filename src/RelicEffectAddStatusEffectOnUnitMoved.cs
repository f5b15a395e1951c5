/*
 * Extends the ascend/descend status relic so that it also fires on floor rearrangement and when a
 * character is added. It adds filters on where the unit starts in its room and on the type of card
 * that caused the move. TestEffectOnFloorRearrange applies the inherited character check and these
 * filters. ApplyEffectOnFloorRearrange picks one configured status at random and adds it between
 * pre-fire and post-fire timing waits. OnCharacterAdded builds the parameters and runs the same
 * test-then-apply pair, so spawned characters face the same filters.
 */
using System.Collections;

public sealed class RelicEffectAddStatusEffectOnUnitMoved : RelicEffectAddStatusOnUnitMovedUpDown, IFloorRearrangeRelicEffect, IRelicEffect
{
	public enum StartingPosition
	{
		Any,
		Front,
		Back
	}

	/// <summary>
	/// Read from ParamInt2; Any (0) applies no position filter.
	/// </summary>
	private StartingPosition paramStartPos;

	/// <summary>
	/// CardType.Invalid means any card, or no card at all, passes.
	/// </summary>
	private CardType paramCardType;

	public override bool CanApplyInPreviewMode => true;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Restrictions", "", typeof(Restrictions)),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamExcludeCharacterSubtypes)] = new PropDescription("Excluded Subtypes"),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamStatusEffects)] = new PropDescription("Status Effects", "If more than one, a status will be selected at random"),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2)] = new PropDescription("Starting Position", "Position target moved should start from", typeof(StartingPosition)),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardType)] = new PropDescription("Source Card Type", "Card type that triggered move./n/nUse 'Invalid' for any type or card")
		};
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		paramStartPos = (StartingPosition)relicEffectData.GetParamInt2();
		paramCardType = relicEffectData.GetParamCardType();
	}

	public bool TestEffectOnFloorRearrange(CharacterRelicEffectParams relicEffectParams, CardState playedCard, ICoreGameManagers coreGameManagers)
	{
		CharacterState characterState = relicEffectParams.characterState;
		if (!IsCharacterValid(characterState))
		{
			return false;
		}
		// ApplyEffectOnFloorRearrange indexes paramStatusEffects directly, so a status-less
		// configuration is stopped and logged here.
		if (paramStatusEffects.Length == 0)
		{
			LansaLix.Logging.Log.Error(LansaLix.Logging.LogGroups.Gameplay, $"Cannot run {"RelicEffectAddStatusEffectOnUnitMoved"} to {characterState} because no status effect is set in data.", LansaLix.Logging.LogOptions.None, "TestEffectOnFloorRearrange", "C:\\jenkins\\workspace\\LansaLix_titan_production\\TitanClient\\Assets\\Scripts\\Relics\\RelicEffectAddStatusEffectOnUnitMoved.cs", 56);
			return false;
		}
		if (characterState.GetSpawnPoint() == null)
		{
			LansaLix.Logging.Log.Error(LansaLix.Logging.LogGroups.Gameplay, $"Unit {characterState} has no spawn point on spawn.", LansaLix.Logging.LogOptions.None, "TestEffectOnFloorRearrange", "C:\\jenkins\\workspace\\LansaLix_titan_production\\TitanClient\\Assets\\Scripts\\Relics\\RelicEffectAddStatusEffectOnUnitMoved.cs", 62);
			return false;
		}
		// Once a card type is set, a move with no played card fails; with Invalid a null card
		// passes.
		if (paramCardType != CardType.Invalid && (playedCard == null || playedCard.GetCardType() != paramCardType))
		{
			return false;
		}
		// Front and Back both test the character's current position in its room; Any always
		// passes.
		return paramStartPos switch
		{
			StartingPosition.Front => characterState.IsInFrontOfRoom(true), 
			StartingPosition.Back => characterState.IsInBackOfRoom(), 
			_ => true, 
		};
	}

	public IEnumerator ApplyEffectOnFloorRearrange(CharacterRelicEffectParams relicEffectParams, CardState playedCard, ICoreGameManagers coreGameManagers)
	{
		CharacterState character = relicEffectParams.characterState;
		SaveManager saveManager = coreGameManagers.GetSaveManager();
		RelicManager relicManager = coreGameManagers.GetRelicManager();
		// One entry is drawn from the battle random stream, so the pick follows that stream's
		// sequence.
		int index = RandomManager.Range(0, paramStatusEffects.Length, RngId.Battle);
		// A configured count of zero or less becomes 1: count -2 gives 1, and count 3 gives 3.
		int stacks = ((paramStatusEffects[index].count <= 0) ? 1 : paramStatusEffects[index].count);
		yield return TimingYieldIfNonCovenant(RelicEffectBase.TimingContext.PreFire, saveManager);
		CharacterState.AddStatusEffectParams addStatusEffectParams = new CharacterState.AddStatusEffectParams
		{
			sourceRelicState = _srcRelicState
		};
		character.AddStatusEffect(paramStatusEffects[index].statusId, stacks, addStatusEffectParams, null, true, false, true, false, false);
		NotifyRelicTriggered(relicManager, character);
		yield return TimingYieldIfNonCovenant(RelicEffectBase.TimingContext.PostFire, saveManager);
	}

	/// <summary>
	/// Runs the floor-rearrange test and apply for a newly added character, using the card that
	/// spawned it as the played card.
	/// </summary>
	public override IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
	{
		if (!IsCharacterValid(character))
		{
			yield break;
		}
		// Only relicManager and saveManager are filled; the character is set on the wrapper.
		CharacterRelicEffectParams obj = new CharacterRelicEffectParams(new RelicEffectParams
		{
			relicManager = coreGameManagers.GetRelicManager(),
			saveManager = coreGameManagers.GetSaveManager()
		})
		{
			characterState = character
		};
		// fromCard feeds the card-type filter, so a spawn with no card fails whenever a card type
		// is configured.
		if (TestEffectOnFloorRearrange(obj, fromCard, coreGameManagers))
		{
			yield return ApplyEffectOnFloorRearrange(obj, fromCard, coreGameManagers);
		}
	}
}
