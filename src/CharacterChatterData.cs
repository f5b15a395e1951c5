/*
 * Stores the localization keys for a character's chatter lines in a ScriptableObject asset. The
 * keys are grouped by situation: added, attacking, slayed, idle, and per-trigger. An optional base
 * asset supplies extra entries. Each Get method pools this asset's list with the matching list on
 * the base and picks one entry at random from the Chatter random stream. It returns the localized
 * text, or an empty string when both lists are empty. HasChatterData and HasIdleExpressions let
 * callers check first whether anything exists to say. Trigger lines are first filtered by trigger
 * value from both sources and then picked the same way.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "CharacterChatterData", menuName = "Hades/CharacterChatter", order = 2111)]
public class CharacterChatterData : ScriptableObject
{
	public enum Gender
	{
		Neutral,
		Male,
		Female
	}

	[Serializable]
	public class ChatterExpressionData 
	{
		[SerializeField]
		[LocalizedTextKey(false, true)]
		public string locKey;
	}

	[Serializable]
	public class TriggerChatterExpressionData: ChatterExpressionData
	{
		[SerializeField]
		public CharacterTriggerData.Trigger trigger;
	}

	/// <summary>
	/// Optional second asset whose lists are pooled with this one's. The getters and Has methods
	/// read only this asset's lists directly, not the lists of its own baseData.
	/// CheatGetAllChatterExpressionData, by contrast, recurses through the whole chain.
	/// </summary>
	[SerializeField]
	private CharacterChatterData baseData;

	[SerializeField]
	private global::CharacterChatterData.Gender gender;

	[SerializeField]
	private List<global::CharacterChatterData.ChatterExpressionData> characterAddedExpressions;

	[SerializeField]
	private List<global::CharacterChatterData.ChatterExpressionData> characterAttackingExpressions;

	[SerializeField]
	private List<global::CharacterChatterData.ChatterExpressionData> characterSlayedExpressions;

	[SerializeField]
	private List<global::CharacterChatterData.ChatterExpressionData> characterIdleExpressions;

	[SerializeField]
	private List<global::CharacterChatterData.TriggerChatterExpressionData> characterTriggerExpressions;

	public global::CharacterChatterData.Gender GetGender()
	{
		return gender;
	}

	/// <summary>
	/// Same test as HasChatterData for CharacterIdle: true when this asset or its direct base has
	/// at least one idle entry.
	/// </summary>
	public bool HasIdleExpressions() {
		return (characterIdleExpressions != null && characterIdleExpressions.Count > 0) || (baseData != null && baseData.characterIdleExpressions != null && baseData.characterIdleExpressions.Count > 0);
	}

	/// <summary>
	/// Gathers every entry of all five categories. The base chain comes first through recursion,
	/// then this asset's lists in a fixed order. Null lists are skipped and duplicates are kept.
	/// </summary>
	public List<global::CharacterChatterData.ChatterExpressionData> CheatGetAllChatterExpressionData()
	{
		List<global::CharacterChatterData.ChatterExpressionData> list = new List<global::CharacterChatterData.ChatterExpressionData>();
		if (baseData) {
			list.AddRange(baseData.CheatGetAllChatterExpressionData());
		}
		if (characterAddedExpressions != null) {
			list.AddRange(characterAddedExpressions);
		}
		if (characterAttackingExpressions != null) {
			list.AddRange(characterAttackingExpressions);
		}
		if (characterSlayedExpressions != null) {
			list.AddRange(characterSlayedExpressions);
		}
		if (characterIdleExpressions != null) {
			list.AddRange(characterIdleExpressions);
		}
		if (characterTriggerExpressions != null) {
			list.AddRange(characterTriggerExpressions);
		}
		return list;
	}

	/// <summary>
	/// Each of these four getters pairs one of this asset's lists with the same list on the direct
	/// base, or null when there is no base. It then lets GetRandomExpression pick one entry from
	/// both.
	/// </summary>
	public string GetCharacterAddedExpression()
	{
		var baseDataChatter = baseData ? baseData.characterAddedExpressions : null;
		return GetRandomExpression(characterAddedExpressions, baseDataChatter);
	}

	public string GetCharacterAttackingExpression()
	{
		var baseDataChatter = baseData ? baseData.characterAttackingExpressions : null;
		return GetRandomExpression(characterAttackingExpressions, baseDataChatter);
	}

	public string GetCharacterSlayedExpression()
	{
		var baseDataChatter = baseData ? baseData.characterSlayedExpressions : null;
		return GetRandomExpression(characterSlayedExpressions, baseDataChatter);
	}

	public string GetCharacterIdleExpression()
	{
		var baseDataChatter = baseData ? baseData.characterIdleExpressions : null;
		return GetRandomExpression(characterIdleExpressions, baseDataChatter);
	}

	public string GetCharacterTriggerExpression(CharacterTriggerData.Trigger trigger)
	{
		return GetRandomTriggerExpression(trigger);
	}

	/// <summary>
	/// True when the own or base list for the category holds any entry. For CharacterTrigger the
	/// test ignores which trigger an entry belongs to, so a true result does not mean that a given
	/// trigger will find a match. Enum values not listed fall through to false.
	/// </summary>
	public bool HasChatterData(ChatterExpressionType chatterType)
	{
		switch (chatterType)
		{
			case ChatterExpressionType.CharacterAdded:
				{
					var baseDataChatter = baseData ? baseData.characterAddedExpressions : null;
					return HasChatterExpressions(characterAddedExpressions, baseDataChatter);
				}
			case ChatterExpressionType.CharacterAttacking:
				{
					var baseDataChatter = baseData ? baseData.characterAttackingExpressions : null;
					return HasChatterExpressions(characterAttackingExpressions, baseDataChatter);
				}
			case ChatterExpressionType.CharacterIdle:
				{
					var baseDataChatter = baseData ? baseData.characterIdleExpressions : null;
					return HasChatterExpressions(characterIdleExpressions, baseDataChatter);
				}
			case ChatterExpressionType.CharacterSlayed:
				{
					var baseDataChatter = baseData ? baseData.characterSlayedExpressions : null;
					return HasChatterExpressions(characterSlayedExpressions, baseDataChatter);
				}
			case ChatterExpressionType.CharacterTrigger:
				{
					var baseDataChatter = baseData ? baseData.characterTriggerExpressions : null;
					return HasChatterExpressions(characterTriggerExpressions, baseDataChatter);
				}
		}

		return false;
	}

	private bool HasChatterExpressions(List<global::CharacterChatterData.ChatterExpressionData> chatterData, List<global::CharacterChatterData.ChatterExpressionData> baseData)
	{
		if (chatterData != null && chatterData.Count > 0)
		{
			return true;
		}
		if (baseData != null && baseData.Count > 0)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Separate overload because List&lt;TriggerChatterExpressionData&gt; does not convert to
	/// List&lt;ChatterExpressionData&gt;.
	/// </summary>
	private bool HasChatterExpressions(List<global::CharacterChatterData.TriggerChatterExpressionData> chatterData, List<global::CharacterChatterData.TriggerChatterExpressionData> baseData)
	{
		if (chatterData != null && chatterData.Count > 0)
		{
			return true;
		}
		if (baseData != null && baseData.Count > 0)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Treats the own list and the base list as one pool whose size is the sum of their counts, so
	/// every entry has the same chance.
	/// </summary>
	private string GetRandomExpression(List<global::CharacterChatterData.ChatterExpressionData> data, List<global::CharacterChatterData.ChatterExpressionData> baseDataChatter)
	{
		var hasOwnData = !(data == null || data.Count == 0);
		var hasBaseData = !(baseDataChatter == null || baseDataChatter.Count == 0);
		// When both lists are null or empty, callers get empty text instead of an index into an
		// empty list.
		if (!hasOwnData && !hasBaseData)
		{
			return string.Empty;
		}

		var numChatter = 0;
		if (data != null)
		{
			numChatter += data.Count;
		}
		if (baseDataChatter != null)
		{
			numChatter += baseDataChatter.Count;
		}
		var random = (RandomManager.Range(0, numChatter, RngId.Chatter));
		string locKey = null;
		// A roll below data.Count indexes the own list. Otherwise data.Count is subtracted to
		// index the base list. For example, with 3 own and 2 base entries, a roll of 4 gives base
		// entry 1. An empty own list sends every roll to the base.
		if (data != null && baseDataChatter != null)
		{
			if (random < data.Count)
			{
				locKey = data[random].locKey;
			}
			else
			{
				random -= data.Count;
				locKey = baseDataChatter[random].locKey;
			}
		}
		else if (data != null)
		{
			locKey = data[random].locKey;
		}
		else
		{
			locKey = baseDataChatter[random].locKey;
		}
		// The stored value is a key; Localize turns it into display text.
		return locKey.Localize();
	}

	private string GetRandomTriggerExpression(CharacterTriggerData.Trigger trigger)
	{
		// Matching entries from the own list and the direct base list are copied into a base-typed
		// list so the shared picker can be reused. Passing null as the second list makes the
		// picker use only this list, and it returns an empty string when nothing matched.
		var localData = new List<global::CharacterChatterData.ChatterExpressionData>();
		foreach(var d in characterTriggerExpressions)
		{
			if (d.trigger == trigger)
			{
				localData.Add(d);
			}
		}

		if (baseData != null)
		{
			foreach (var d in baseData.characterTriggerExpressions)
			{
				if (d.trigger == trigger)
				{
					localData.Add(d);
				}
			}
		}
		return GetRandomExpression(localData, null);
	}
}
