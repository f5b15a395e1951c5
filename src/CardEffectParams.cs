/*
 * Carries the mutable context for one card effect firing, such as targets, the played card, the
 * trigger source, the chosen room and spawn-related overrides, as a bag of public fields set by
 * callers. Its one method resolves which room the effect acts on from an explicit room index,
 * falling back to the first target's room.
 */
using System.Collections.Generic;

public sealed class CardEffectParams
{
    public List<CharacterState> targets = new List<CharacterState>();
    public List<CardState> targetCards = new List<CardState>();
    public bool ignoreDeadInTargeting = true;
    public int fireCount = 1;
    public CardState playedCard;
    public CharacterState selfTarget;
    public CharacterState cardTriggeredCharacter;
    public CharacterState dyingCharacter;
    public CharacterState overrideTargetCharacter;
    
    public CharacterState characterThatActivatedAbility = null;
    public RoomState roomThatActivatedAbility = null;
    
    /// <summary>
    /// Room index; zero is a valid room, so an unset value selects room 0. Only a negative value
    /// enables the target fallback in GetSelectedRoom.
    /// </summary>
    public int selectedRoom;
    
    public SpawnPoint dropLocation;
    public RelicState sourceRelic;

    public bool fromTrigger;

    public CardTriggerType triggerType;
    
    public CharacterTriggerState sourceCharacterTriggerState;
    public bool finalEffectInSequence = false;
    
    public int appliedVfxId = 0;
    
    public bool isFromHiddenTrigger = false;

    public bool disableLastSpawnedCharacterTargeting = false;
    public CharacterState overrideLastSpawnedCharacter = null;
    
    /// <summary>
    /// For example, selectedRoom -1 with the first target in room 2 returns GetRoom(2). A negative
    /// index with a null or empty target list returns null.
    /// </summary>
    public RoomState GetSelectedRoom(RoomManager roomManager)
    {
        if (selectedRoom >= 0)
        {
            return roomManager.GetRoom(selectedRoom);
        }
        else if (targets != null && targets.Count > 0)
        {
            return roomManager.GetRoom(targets[0].GetCurrentRoomIndex());
        }
        
        return null;
    }
}
