/*
 * Single access point through which game code reaches the shared managers, all game data and the
 * hand UI. IsInitialized reports readiness, and the IHasUnityObjectNullCheck base carries the null
 * check for the object behind it.
 */
using LansaLix;
using UnityEngine;

public interface ICoreGameManagers : IHasUnityObjectNullCheck
{
	bool IsInitialized();

	AllGameData GetAllGameData();

	SaveManager GetSaveManager();

	RelicManager GetRelicManager();

	PlayerManager GetPlayerManager();

	CardStatistics GetCardStatistics();

	StatusEffectManager GetStatusEffectManager();

	CombatManager GetCombatManager();

	HeroManager GetHeroManager();

	MonsterManager GetMonsterManager();

	RoomManager GetRoomManager();

	CardManager GetCardManager();

	HandUI GetHandUI();
}
