/*
 * Keeps per-card integer counters keyed by duration and by tracked value type, stored as one inner
 * dictionary per duration. Callers bump counters with IncrementValue and read them with GetValue.
 * UpdateTurnStats rolls the current turn into the previous turn. UpdateBattleStats and Reset clear
 * counters at coarser boundaries.
 */
using System;
using System.Collections.Generic;
using LansaLix;

public class CardStatsEntry
{
	private Dictionary<CardStatistics.EntryDuration, Dictionary<CardStatistics.TrackedValueType, int>> entryValues = new Dictionary<CardStatistics.EntryDuration, Dictionary<CardStatistics.TrackedValueType, int>>();

	/// <summary>
	/// Creates an inner dictionary for every EntryDuration value, so later indexer lookups by
	/// duration never hit a missing key.
	/// </summary>
	public CardStatsEntry()
	{
		foreach (object obj in Enum.GetValues(typeof(CardStatistics.EntryDuration)))
		{
			CardStatistics.EntryDuration key = (CardStatistics.EntryDuration)obj;
			this.entryValues[key] = new Dictionary<CardStatistics.TrackedValueType, int>();
		}
	}

	/// <summary>
	/// Keeps every existing key but sets its count to 0, unlike the Update methods, which remove
	/// keys.
	/// </summary>
	public void Reset()
	{
		// Both key sets are copied into pooled lists, so no dictionary is enumerated while its
		// values are being written.
		using (GenericPools.GetList<CardStatistics.EntryDuration>(out List<CardStatistics.EntryDuration> durations, this.entryValues.Keys))
		{
			using (GenericPools.GetList<CardStatistics.TrackedValueType>(out List<CardStatistics.TrackedValueType> valueTypes, null))
			{
				foreach (CardStatistics.EntryDuration duration in durations)
				{
					valueTypes.Clear();
					valueTypes.AddRange(this.entryValues[duration].Keys);
					foreach (CardStatistics.TrackedValueType valueType in valueTypes)
					{
						this.entryValues[duration][valueType] = 0;
					}
				}
			}
		}
	}

	/// <summary>
	/// Reading a missing value type inserts a 0 entry, so a read also adds the key.
	/// </summary>
	public int GetValue(CardStatistics.TrackedValueType trackedValue, CardStatistics.EntryDuration entryDuration)
	{
		if (!this.entryValues[entryDuration].ContainsKey(trackedValue))
		{
			this.entryValues[entryDuration][trackedValue] = 0;
		}
		return this.entryValues[entryDuration][trackedValue];
	}

	/// <summary>
	/// A negative additionalAmount lowers the count. With no arguments, it adds 1 to ThisTurn.
	/// </summary>
	public void IncrementValue(CardStatistics.TrackedValueType trackedValue, int additionalAmount = 1, CardStatistics.EntryDuration entryDuration = CardStatistics.EntryDuration.ThisTurn)
	{
		if (!this.entryValues[entryDuration].ContainsKey(trackedValue))
		{
			this.entryValues[entryDuration][trackedValue] = 0;
		}
		int value = this.entryValues[entryDuration][trackedValue];
		this.entryValues[entryDuration][trackedValue] = value + additionalAmount;
	}

	/// <summary>
	/// Example: ThisTurn {X:3} and PreviousTurn {Y:1} become PreviousTurn {X:3} and an empty
	/// ThisTurn.
	/// </summary>
	public void UpdateTurnStats()
	{
		// PreviousTurn is cleared first, so keys that are absent this turn do not carry over stale
		// counts.
		this.entryValues[CardStatistics.EntryDuration.PreviousTurn].Clear();
		Dictionary<CardStatistics.TrackedValueType, int> dictionary = this.entryValues[CardStatistics.EntryDuration.ThisTurn];
		foreach (KeyValuePair<CardStatistics.TrackedValueType, int> keyValuePair in dictionary)
		{
			this.SetValue(keyValuePair.Key, keyValuePair.Value, CardStatistics.EntryDuration.PreviousTurn);
		}
		dictionary.Clear();
	}

	/// <summary>
	/// Only the three named durations are emptied; any other duration's counters survive.
	/// </summary>
	public void UpdateBattleStats()
	{
		this.entryValues[CardStatistics.EntryDuration.ThisTurn].Clear();
		this.entryValues[CardStatistics.EntryDuration.PreviousTurn].Clear();
		this.entryValues[CardStatistics.EntryDuration.ThisBattle].Clear();
	}

	private void SetValue(CardStatistics.TrackedValueType trackedValue, int value, CardStatistics.EntryDuration entryDuration)
	{
		if (!this.entryValues[entryDuration].ContainsKey(trackedValue))
		{
			this.entryValues[entryDuration][trackedValue] = 0;
		}
		this.entryValues[entryDuration][trackedValue] = value;
	}
}
