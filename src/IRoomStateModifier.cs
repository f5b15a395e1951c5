/*
 * Base room modifier, initialized from modifier data and the save manager, attached to an owner
 * character, and run as a coroutine when that owner is killed. It also exposes text keys, icon,
 * tooltips, a dynamic int per character context and whether to show a tooltip, and flags whether
 * it is disallowed in the deployment phase.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public interface IRoomStateModifier : ILocalizationParamInt, ILocalizationParameterContext
{
	bool DisallowedInDeploymentPhase { get; }

	void Initialize(RoomModifierData roomModifierData, SaveManager saveManager);

	void OnRoomModifierAttachedToOwner(CharacterState ownerCharacterState);

	IEnumerator OnRoomModifierOwnerKilled(CharacterState ownerCharacterState, ICoreGameManagers coreGameManagers);

	RoomModifierData GetRoomModifierData();

	Sprite GetIcon();

	string GetTitleKey();

	string GetDescriptionKey();

	string GetDescriptionKeyInPlay();

	string GetExtraTooltipTitleKey();

	string GetExtraTooltipBodyKey();

	List<AdditionalTooltipData> GetAdditionalTooltips();

	int GetDynamicInt(CharacterState characterContext);

	bool GetShowTooltip();
}
