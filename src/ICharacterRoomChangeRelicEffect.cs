/*
 * Relic effect hooked to a character's room change, with a bool test step and an apply step
 * returned as an enumerator for coroutine use.
 */
using System.Collections;

public interface ICharacterRoomChangeRelicEffect : IRelicEffect
{
	bool TestCharacterRoomChangeEffect(RelicEffectParams relicEffectParams, CharacterState character, CharacterTriggerData.Trigger trigger, ICoreGameManagers coreGameManagers);

	IEnumerator ApplyCharacterRoomChangeEffect(RelicEffectParams relicEffectParams, CharacterState character, CharacterTriggerData.Trigger trigger, ICoreGameManagers coreGameManagers);
}
