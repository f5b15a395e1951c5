/*
 * Adds attack damage scaled by the gold tracked in card statistics: every full divisor's worth of
 * gold adds the per-gold amount once. It counts only for character-stat requests, on a placed
 * character holding this modifier in a room, with the manager instance present; magic-power damage
 * gets 0.
 */
using UnityEngine;

public sealed class RoomStateSelfDamagePerGoldModifier : RoomStateModifierBase, IRoomStateDamageModifier
{
    private int additionalDamagePerGold;
    private int goldDamageDivisor;

    private readonly CardStatistics.StatValueData statValueData = new()
        { trackedValue = CardStatistics.TrackedValueType.Gold };

    public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
    {
        base.Initialize(roomModifierData, saveManager);
        additionalDamagePerGold = roomModifierData.GetParamInt();
        // Clamped to at least 1, so a zero or negative parameter can never cause division by zero.
        goldDamageDivisor = Mathf.Max(roomModifierData.GetParamInt2(), 1);
    }

    public int GetModifiedMagicPowerDamage(ICoreGameManagers coreGameManagers)
    {
        return 0;
    }

    public int GetModifiedAttackDamage(Damage.Type damageType, CharacterState attackerState,
        bool requestingForCharacterStats, ICoreGameManagers coreGameManagers)
    {
        return requestingForCharacterStats ? GetDynamicInt(attackerState) : 0;
    }

    public override int GetDynamicInt(CharacterState characterContext)
    {
        if (characterContext.GetRoomStateModifiers().Contains(this) &&
            characterContext.GetSpawnPoint() != null)
        {
            var roomState = characterContext.GetCurrentRoom();
            if (roomState != null && AllGameManagers.Instance != null)
            {
                var gold = AllGameManagers.Instance.GetCardStatistics().GetStatValue(statValueData);
                // Integer division floors first: 25 gold with divisor 10 and 3 per step gives 3 *
                // 2 = 6.
                return additionalDamagePerGold * (gold / goldDamageDivisor);
            }
        }

        return 0;
    }
}
