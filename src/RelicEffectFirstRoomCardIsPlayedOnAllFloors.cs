/*
 * When a room-attachment card is played, copies its attachment onto every other non-pyre room.
 * TestEffectOnCardPlayed passes only while the room manager reports at most one attachment added
 * from cards. ApplyEffectOnCardPlayed then notifies and skips cards with the limited-range trait.
 * For the first attach effect on the card, it adds a fresh attachment to each other room, one
 * coroutine at a time. The attachment type comes from the second int parameter read in Initialize.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

public sealed class RelicEffectFirstRoomCardIsPlayedOnAllFloors : RelicEffectBase, ICardPlayedRelicEffect
{
  [SerializeField] private TrainRoomAttachmentType attachType;

  public override PropDescriptions CreateEditorInspectorDescriptions() => new()
  {
    {
      RelicEffectFieldNames.ParamInt2.GetFieldName(),
      new PropDescription("Attachment Type",
        "Default = 1 per Room, Swappable\nEmbedded = 1 per Room, not Swappable\nUnused = ?",
        typeof(TrainRoomEffectAttachmentType))
    },
  };

  public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
  {
    base.Initialize(relicState, relicData, relicEffectData);
    // The data stores the type as a plain int, so the value must match a TrainRoomAttachmentType
    // member.
    this.attachType = (TrainRoomAttachmentType)relicEffectData.GetParamInt2();
  }

  public bool TestEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
  {
    // Both conditions must hold: an attachment count of 0 or 1 passes, and a count of 2 fails.
    return relicEffectParams.cardState.IsTrainRoomAttachmentCard() &&
           coreGameManagers.GetRoomManager().GetNumRoomAttachmentsAddedFromCards() <= 1;
  }

  public IEnumerator ApplyEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
  {
    var roomManager = coreGameManagers.GetRoomManager();
    var cardState = relicEffectParams.cardState;
    var teamType = cardState.GetTargetedTeamType();

    if (roomManager == null)
    {
      yield break;
    }
    // Non-attachment cards end the coroutine before any notification is shown.
    if (!relicEffectParams.cardState.IsTrainRoomAttachmentCard())
      yield break;

    NotifyRoomRelicTriggered(coreGameManagers);
        
    // Limited-range cards still show the relic notification above, but they are not copied to
    // other rooms.
    if(cardState.HasTrait<CardTraitLimitedRange>())
      yield break;

    foreach (var effect in cardState.GetEffectStates())
    {
      if (effect.GetCardEffect() is CardEffectAttachTrainRoomAttachment)
      {
        // The selected room and any pyre room are skipped; every other room index gets its own
        // copy.
        var roomIndex = roomManager.GetSelectedRoom();
        for (var index = 0; index < roomManager.GetNumRooms(); index++)
        {
          var room = roomManager.GetRoom(index);
          if (index != roomIndex && !room.GetIsPyreRoom())
          {
            // A pooled list is taken for each room and returned when the using block ends, and the
            // upgrades are collected anew into it.
            using (LansaLix.GenericPools.GetList<CardUpgradeData>(out List<CardUpgradeData> upgradeDatas))
            {
              CardEffectAttachTrainRoomAttachment.CollectAttachementUpdgrades(cardState, effect, upgradeDatas);
              // Each copy gets a new GUID string as its id, and it is awaited before the loop
              // moves to the next room.
              yield return room.AddTrainRoomAttachment(Guid.NewGuid().ToString(), effect.GetParentCardState(), upgradeDatas,
                null, teamType, this.attachType, coreGameManagers, true, effect.GetTargetIgnoreBosses());
            }
          }
        }
                
        // Only the first attach effect on the card is copied; any later ones are ignored.
        break;
      }
    }
  }
}
