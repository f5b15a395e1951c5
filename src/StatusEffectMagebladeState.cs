/*
 * Makes the character damage itself in proportion to magic power through a room modifier that is
 * created on the first added stack. Every stack change sets the modifier's damage per magic power
 * to stacks times the per-stack magnitude. The per-stack magnitude is the status parameter plus
 * any relic change for this status and team.
 */
using LansaLix;
using LansaLix.Logging;
using System.Collections.Generic;

[SearchWindowPath("Clan")]
public class StatusEffectMagebladeState : StatusEffectState
{
  public const string StatusId = "mageblade";

  private RoomStateSelfDamagePerMagicPowerModifier modifier = null;
  private CharacterState affectedCharacter = null;

  protected override void CopyStateForPreviewInternal(StatusEffectState dest, List<IRoomStateModifier> characterRoomStateModifiers)
  {
    Log.Assert(dest.GetType() == GetType(), LogGroups.Gameplay);
    StatusEffectMagebladeState typedDest = dest as StatusEffectMagebladeState;
    if (typedDest == null)
    {
      return;
    }

    // The copy gets its own modifier and takes its place in the preview character's modifier list,
    // so preview changes leave the live modifier alone.
    typedDest.modifier = modifier?.CopyForPreview();
    typedDest.affectedCharacter = affectedCharacter;
    int idx = modifier != null ? characterRoomStateModifiers.IndexOf(modifier) : -1;
    if (idx >= 0)
    {
      characterRoomStateModifiers[idx] = typedDest.modifier;
    }
  }

  public override void OnStacksAdded(CharacterState character, int numStacksAdded, CharacterState.AddStatusEffectParams addStatusEffectParams, ICoreGameManagers coreGameManagers)
  {
    // Later additions reuse the modifier and only refresh its value.
    if (modifier == null)
    {
      affectedCharacter = character;
      RoomModifierData modifierData = new RoomModifierData();
      modifier = new RoomStateSelfDamagePerMagicPowerModifier();
      modifier.Initialize(modifierData, coreGameManagers.GetSaveManager());
      modifier.IsPreviewModeCopy = IsPreviewModeCopy();
      character.AddNewCharacterRoomModifierState(modifier);
    }
    modifier.AdditionalDamagePerMagicPower = character.GetStatusEffectStacks(StatusId) * GetMagnitudePerStack();
  }

  public override void OnStacksRemoved(CharacterState character, int numStacksRemoved, ICoreGameManagers coreGameManagers)
  {
    if (modifier == null)
    {
      return;
    }
    modifier.AdditionalDamagePerMagicPower = character.GetStatusEffectStacks(StatusId) * GetMagnitudePerStack();
  }

  /// <summary>
  /// Returns 0 when there is no live character, no manager instance or no room. Example: 2 per
  /// stack, 3 stacks and magic power 4 give 24.
  /// </summary>
  public override int GetEffectMagnitude(int stacks = 1)
  {
    if (affectedCharacter == null)
    {
      return 0;
    }

    if (affectedCharacter.IsDestroyed || affectedCharacter.IsDeadAndUnrevivable)
    {
      return 0;
    }

    AllGameManagers allGameManagers = AllGameManagers.Instance;
    if (allGameManagers == null)
    {
      return 0;
    }

    RoomState room = affectedCharacter.GetCurrentRoom(false);
    if (room == null)
    {
      return 0;
    }

    int magicPower = room.GetRoomStateModifiedMagicPower(affectedCharacter.GetTeamType(), allGameManagers.GetCoreManagers());
    // Relic magic power is added on top of the room's modified value.
    magicPower += allGameManagers.GetRelicManager().GetMagicPowerModification();

    return GetMagnitudePerStack() * stacks * magicPower;
  }

  public override int GetMagnitudePerStack()
  {
    return GetParamInt() + relicManager.GetModifiedStatusMagnitudePerStack(StatusId, GetAssociatedCharacter().GetTeamType());
  }
}
