/*
 * Callbacks a listener gets when characters are added, removed, moved between spawn points or
 * given status effects; add, remove and no-heroes return IEnumerator for coroutine stepping.
 */
using System.Collections;

public interface ICharacterNotifications
{
	IEnumerator CharacterAdded(CharacterState character, CardState fromCard);

	IEnumerator CharacterRemoved(CharacterState character, SpawnPoint usedPoint);

	void CharacterSpawnPointChanged(CharacterState character, SpawnPoint prev, SpawnPoint current);

	void CharacterStatusEffectApplied(CharacterState character, StatusEffectState statusEffect, bool spawnEffect);

	IEnumerator NoMoreHeroes();
}
