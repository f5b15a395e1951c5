/*
 * Repeats the relic's card effects at a turn-phase timing, once for every full threshold of
 * visible cards in a chosen pile. Initialize decodes the pile, the threshold and an all-rooms flag
 * from generic int and bool slots. TestEffectTurnPhaseTiming asks the combat manager whether the
 * effects could apply in any room, or in the selected room. ApplyEffectTurnPhaseTiming counts the
 * cards, repeats the effects, then removes dead characters. Each application notifies the relic
 * through OnEffectsApplied.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;

public sealed class RelicEffectAddEffectPerPileStartOfTurn : RelicEffectBase, ITurnPhaseStartOfPlayerTurnBeforeDrawRelicEffect, ITurnPhaseTimingRelicEffect, IRelicEffect, ICardEffectRelicEffect
{
	/// <summary>
	/// Cast from the ParamMinInt slot; this is the pile whose visible cards are counted.
	/// </summary>
	private CardPile pileType;

	/// <summary>
	/// When true, both the test and the apply step walk every room instead of only the selected
	/// one.
	/// </summary>
	private bool _applyAllRooms;

	/// <summary>
	/// Cards needed per application, taken from the ParamMaxInt slot; zero or less means no
	/// applications.
	/// </summary>
	private int _statCountPerCardEffect;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamMinInt),
				new PropDescription("Target Card Pile", "Pile to Count cards from", typeof(CardPile))
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamMaxInt),
				new PropDescription("Pile Count Threshold", "Ex: 10 = trigger CardEffect every 10 cards")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool),
				new PropDescription("Apply to all Rooms?")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardEffects),
				new PropDescription("Card Effects")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamStatusEffects),
				new PropDescription("Status Effects")
			}
		};
	}

	public override bool CanApplyInPreviewMode => true;

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		pileType = (CardPile)relicEffectData.GetParamMinInt();
		_statCountPerCardEffect = relicEffectData.GetParamMaxInt();
		_applyAllRooms = relicEffectData.GetParamBool();
		foreach (CardEffectData paramCardEffectData in relicEffectData.GetParamCardEffectData())
		{
			CardEffectState cardEffectState = new CardEffectState();
			cardEffectState.Setup(paramCardEffectData);
			_effects.Add(cardEffectState);
		}
	}

	public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		RoomManager roomManager = coreGameManagers.GetRoomManager();
		if (_applyAllRooms)
		{
			// Walks rooms from the highest index down to 0 and returns at the first room where the
			// effects test true; the selection error is discarded.
			for (int num = roomManager.GetNumRooms() - 1; num >= 0; num--)
			{
				if (coreGameManagers.GetCombatManager().TestEffects(_effects, num, null, null, null, null, null, out var _))
				{
					return true;
				}
			}
		}
		else if (coreGameManagers.GetCombatManager().TestEffects(_effects, roomManager.GetSelectedRoom(), null, null, null, null, null, out var selectionError))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Adds one tooltip describing the configured pile, without the pile count text.
	/// </summary>
	public override bool CreateAdditionalDynamicTooltips(List<TooltipContent> content, StatusEffectManager statusEffectManager, SaveManager saveManager)
	{
		content.Add(new TooltipContent(CardPileHelper.GetLocalizedTooltipTitle(), CardPileHelper.GetLocalizedTooltipText(pileType, appendPileCountText: false)));
		return true;
	}

	public IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		CombatManager combatManager = coreGameManagers.GetCombatManager();
		RelicManager relicManager = coreGameManagers.GetRelicManager();
		RoomManager roomManager = coreGameManagers.GetRoomManager();
		CardManager cardManager = coreGameManagers.GetCardManager();
		SaveManager saveManager = coreGameManagers.GetSaveManager();
		int visibleCardCount = CardPileHelper.GetVisibleCardCount(pileType, cardManager, saveManager);
		// Integer division drops the remainder: 23 visible cards with a threshold of 10 give 2
		// applications, and 9 cards give 0. A threshold of zero or less yields 0 and never
		// divides.
		int num = ((_statCountPerCardEffect > 0) ? (visibleCardCount / _statCountPerCardEffect) : 0);
		if (_applyAllRooms)
		{
			// Every room, highest index first, receives num applications; with 3 rooms and num 2
			// that makes 6 ApplyEffects calls.
			for (int i = roomManager.GetNumRooms() - 1; i >= 0; i--)
			{
				for (int j = 0; j < num; j++)
				{
					// No source character is passed, so the effects come from the relic state
					// alone.
					yield return combatManager.ApplyEffects(_effects, i, null, fromPlayedCard: false, _srcRelicState, null, null, ignoreDeadInTargeting: true, null, null, (CharacterState _characterState, List<CharacterState> _targets) => OnEffectsApplied(_characterState, _targets, relicManager));
				}
			}
		}
		else
		{
			for (int i = 0; i < num; i++)
			{
				yield return combatManager.ApplyEffects(_effects, roomManager.GetSelectedRoom(), null, fromPlayedCard: false, _srcRelicState, null, null, ignoreDeadInTargeting: true, null, null, (CharacterState _characterState, List<CharacterState> _targets) => OnEffectsApplied(_characterState, _targets, relicManager));
			}
		}
		// Runs once after all applications, even when num is 0, so units killed by the effects are
		// cleared together.
		yield return combatManager.RemoveDeadCharacters();
	}

	/// <summary>
	/// Completion callback for each application; it only raises the relic notification.
	/// </summary>
	private IEnumerator OnEffectsApplied(CharacterState characterState, List<CharacterState> targets, RelicManager relicManager)
	{
		NotifyRelicTriggered(relicManager, characterState);
		yield break;
	}

	private List<CardEffectState> _effects = new List<CardEffectState>();
}
