/// <summary>
/// Adds a flat attack-damage amount from the modifier data when the attacker's current room has
/// corruption above 0. It counts only for character-stat requests by a character holding this
/// modifier; every other case and magic-power damage get 0.
/// </summary>
public sealed class RoomStateSelfDamageWhenCorruptionModifier : RoomStateModifierBase, IRoomStateDamageModifier
{
    private int additionalDamage;

    public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
    {
        base.Initialize(roomModifierData, saveManager);
        additionalDamage = roomModifierData.GetParamInt();
    }

    public int GetModifiedMagicPowerDamage(ICoreGameManagers coreGameManagers)
    {
        return 0;
    }

    public int GetModifiedAttackDamage(Damage.Type damageType, CharacterState attackerState,
        bool requestingForCharacterStats, ICoreGameManagers coreGameManagers)
    {
        if (requestingForCharacterStats && attackerState.GetRoomStateModifiers().Contains(this))
        {
            var roomState = attackerState.GetCurrentRoom();
            if (roomState != null && roomState.GetCurrentCorruption() > 0)
            {
                return additionalDamage;
            }
        }

        return 0;
    }
}
