/*
 * When a played card carries every configured trait, this adds a fixed amount to the corruption of
 * the room it was played in. Initialize rebuilds the trait list from the effect data, and the test
 * compares names against the card's traits. The room comes from the played room index or, if that
 * gives none, from the first target with a spawn point. The effect also applies in preview mode.
 */
using System.Collections;
using LansaLix.Logging;
using UnityEngine;

public class RelicEffectModifyCorruptionOnCardPlayed : RelicEffectBase, ICardPlayedRelicEffect, IRelicEffect
{
	private int corruptionModifier;

	/// <summary>
	/// Holds trait state names. An empty list lets every played card pass the test.
	/// </summary>
	private System.Collections.Generic.List<string> requiredTraits = new System.Collections.Generic.List<string>();

	public override bool CanApplyInPreviewMode => true;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt),
				new PropDescription("Corruption Modifier")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.Traits),
				new PropDescription("Required Traits")
			}
		};
	}

	public override string GetActivatedDescription()
	{
		// The base description is used as the format string, with the modifier filled in.
		return string.Format(base.GetActivatedDescription(), corruptionModifier);
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		corruptionModifier = relicEffectData.GetParamInt();
		if (corruptionModifier == 0)
		{
			Log.Warning(LogGroups.Gameplay, "Corruption modifier must be non-zero for RelicEffectModifyCorruptionOnCardPlayed on relic '" + relicData.name + "'");
		}
		// Cleared before refilling, so initializing again does not stack duplicate traits.
		requiredTraits.Clear();
		foreach (CardTraitData trait in relicEffectData.GetTraits())
		{
			requiredTraits.Add(trait.GetTraitStateName());
		}
	}

	public bool TestEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		// All-of match: each required trait must appear on the card, and one missing trait fails
		// the test.
		foreach (string requiredTrait in requiredTraits)
		{
			bool flag = false;
			foreach (CardTraitData trait in relicEffectParams.cardState.GetTraits())
			{
				if (requiredTrait == trait.GetTraitStateName())
				{
					flag = true;
					break;
				}
			}
			if (!flag)
			{
				return false;
			}
		}
		return true;
	}

	public IEnumerator ApplyEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		// The room notification is sent before the room lookup, so it fires even when no room is
		// found.
		NotifyRoomRelicTriggered(coreGameManagers);
		RoomState roomState = coreGameManagers.GetRoomManager().GetRoom(relicEffectParams.roomIndex);
		// Fallback when the room index gives nothing: use the current room of the first target
		// that has a spawn point.
		if (roomState == null && relicEffectParams.targets != null)
		{
			foreach (CharacterState target in relicEffectParams.targets)
			{
				if (target.GetSpawnPoint() != null)
				{
					roomState = target.GetCurrentRoom();
				}
				if (roomState != null)
				{
					break;
				}
			}
		}
		if (roomState != null)
		{
			// The new value passed is current plus modifier, e.g. 3 with −1 requests 2, along with
			// the room's max corruption.
			int corruption = roomState.GetCurrentCorruption() + corruptionModifier;
			yield return roomState.AdjustCorruption(coreGameManagers.GetCombatManager(), coreGameManagers.GetRelicManager(), corruption, roomState.GetMaxCorruption());
		}
	}
}
