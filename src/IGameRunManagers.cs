/*
 * Smaller set of run managers than ICoreGameManagers: data, save, relic, player, card statistics
 * and status effects, plus its own initialized check.
 */
using LansaLix;
using UnityEngine;

public interface IGameRunManagers : IHasUnityObjectNullCheck
{
	bool IsGameRunManagersInitialized();

	AllGameData GetAllGameData();

	SaveManager GetSaveManager();

	RelicManager GetRelicManager();

	PlayerManager GetPlayerManager();

	CardStatistics GetCardStatistics();

	StatusEffectManager GetStatusEffectManager();
}
