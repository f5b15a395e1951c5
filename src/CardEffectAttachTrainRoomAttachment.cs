/*
 * Looks up the selected room, gathers the upgrades to attach into a pooled list, and hands the
 * played card and that list to the room as a new primary train room attachment.
 * CollectAttachementUpdgrades is public and static, so other callers can build the same ordered
 * upgrade list without applying the effect.
 */
using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Attaches the played card to the selected room as its train room attachment: the room takes
/// the effect's upgrade and the upgrades applied to the card.
/// </summary>
[SearchWindowPath("Train Room")]
public sealed class CardEffectAttachTrainRoomAttachment : CardEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            [CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardUpgradeData)] = new PropDescription("Attachment Upgrade"),
        };
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        RoomState room = coreGameManagers.GetRoomManager().GetRoom(cardEffectParams.selectedRoom);
        // Needs an upgrade param and an existing room that is not the pyre room.
        return cardEffectState.GetParamCardUpgradeData() != null && room != null && !room.GetIsPyreRoom();
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        RoomState room = coreGameManagers.GetRoomManager().GetRoom(cardEffectParams.selectedRoom);
        // The room is looked up again here rather than carried over from TestEffect, so it is
        // rechecked.
        if (room == null)
        {
            yield break;
        }
        // The pooled list is handed back when the using block ends, which is only after the
        // yielded attachment coroutine finishes.
        using (LansaLix.GenericPools.GetList(out List<CardUpgradeData> upgradeDatas))
        {
            CollectAttachementUpdgrades(cardEffectParams.playedCard, cardEffectState, upgradeDatas);
            // Each attachment gets a fresh GUID string as its id; the target team and the
            // boss-ignoring flag come from the effect state.
            yield return room.AddTrainRoomAttachment(Guid.NewGuid().ToString(), cardEffectParams.playedCard, upgradeDatas, null,
                cardEffectState.GetTargetTeamType(), TrainRoomAttachmentType.Primary, coreGameManagers, false, cardEffectState.GetTargetIgnoreBosses());
        }
    }

    /// <summary>
    /// Adds to upgradeDatas the upgrade that the effect attaches, then those applied to the card,
    /// permanent before temporary.
    /// </summary>
    public static void CollectAttachementUpdgrades(CardState cardState, CardEffectState cardEffectState, List<CardUpgradeData> upgradeDatas)
    {
        // The effect's own upgrade goes first; with a null card the list holds at most this one
        // entry.
        CardUpgradeData attachedUpgrade = cardEffectState.GetParamCardUpgradeData();
        if (attachedUpgrade != null)
        {
            upgradeDatas.Add(attachedUpgrade);
        }
        if (cardState == null)
        {
            return;
        }
        // Permanent modifiers come before temporary ones, e.g. effect upgrade A, permanent B and
        // temporary C give [A, B, C].
        AddUpgrades(cardState.GetCardStateModifiers(), upgradeDatas);
        AddUpgrades(cardState.GetTemporaryCardStateModifiers(), upgradeDatas);
    }

    private static void AddUpgrades(CardStateModifiers modifiers, List<CardUpgradeData> upgradeDatas)
    {
        if (modifiers == null)
        {
            return;
        }
        // Upgrade states with no source upgrade data are skipped.
        foreach (CardUpgradeState upgradeState in modifiers.GetCardUpgrades())
        {
            CardUpgradeData upgradeData = upgradeState.GetSourceCardUpgradeData();
            if (upgradeData != null)
            {
                upgradeDatas.Add(upgradeData);
            }
        }
    }
}
