/*
 * Keeps one serialized list of character triggers that the class exposes read-only, and returns
 * the same fixed identifier string for every asset.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "UnitAbilityCommonData", menuName = "Hades/UnitAbilityCommonData", order = 2511)]
public sealed class UnitAbilityCommonData : ScriptableObject
{
	const string commonId = "UnitAbilityCommonData";
	[SerializeField]
	List<CharacterTriggerData> commonTriggers = new List<CharacterTriggerData>();

	public IReadOnlyList<CharacterTriggerData> GetCommonTriggers() => commonTriggers;

	public string GetCommonId() => commonId;
}
