/*
 * Adds attack damage per point of magic power. Magic power is the room's modified value for the
 * character's team plus the relic manager's modification. CopyForPreview builds a fresh instance
 * with the base state and the per-point amount, marked as a preview copy, and warns when the
 * source is already a copy. The bonus counts only for character-stat requests on a placed
 * character holding this modifier, in a room, with the core managers available; its tooltip is
 * hidden.
 */
using LansaLix;
using LansaLix.Logging;

public sealed class RoomStateSelfDamagePerMagicPowerModifier : RoomStateModifierBase, IRoomStateDamageModifier
{
    public int AdditionalDamagePerMagicPower { get; set; }
    public bool IsPreviewModeCopy { get; set; }

    public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
    {
        base.Initialize(roomModifierData, saveManager);
        AdditionalDamagePerMagicPower = roomModifierData.GetParamInt();
    }

    public RoomStateSelfDamagePerMagicPowerModifier CopyForPreview()
    {
        Log.AssertWarning(!IsPreviewModeCopy, LogGroups.Gameplay,
            $"{nameof(RoomStateSelfDamagePerMagicPowerModifier)} is being copied from a preview instance");

        var copy = new RoomStateSelfDamagePerMagicPowerModifier();
        CopyBaseStateForPreview(copy);
        copy.AdditionalDamagePerMagicPower = AdditionalDamagePerMagicPower;
        copy.IsPreviewModeCopy = true;
        return copy;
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
        var magicPower = 0;
        if (characterContext.GetRoomStateModifiers().Contains(this) &&
            characterContext.GetSpawnPoint() != null)
        {
            var coreGameManagers = GameObjectUtil.OrNull(AllGameManagers.Instance)?.GetCoreManagers();
            var roomState = characterContext.GetCurrentRoom();
            if (roomState != null && coreGameManagers != null)
            {
                magicPower = roomState.GetRoomStateModifiedMagicPower(characterContext.GetTeamType(),
                    coreGameManagers);
                if (coreGameManagers != null)
                {
                    magicPower += coreGameManagers.GetRelicManager().GetMagicPowerModification();
                }
            }
        }

        // Applied after the checks; when they fail, magic power stays 0 and so does the result.
        // Example: 2 from the room plus 1 from relics, times 3, gives 9.
        magicPower *= AdditionalDamagePerMagicPower;
        return magicPower;
    }

    public override bool GetShowTooltip()
    {
        return false;
    }
}
