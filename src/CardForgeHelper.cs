/*
 * Spends and applies forge upgrades to cards and units in combat, and answers which cards a forge
 * effect can target. Card-effect forges enter through HandleForge, which picks a handler for the
 * target mode; each handler gathers candidates through the TryGetValidTargetCards methods, which
 * share RejectCardFilterFunc, then calls ApplyUpgrade and fires OnForge triggers. Saved forge
 * points are spent through ApplyForgePointsUpgradeToCard or ApplyForgePointsUpgradeToUnit, which
 * build upgrade states with GetForgeUpgradeStates and then either preview them or commit them and
 * reset the points. The static CharacterForgedNotificationEnabled flag links a real card forge to
 * the next ShowCharacterForgedNotification call.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;
using LansaLix;
using DG.Tweening;

public static class CardForgeHelper
{
    /// <summary>
    /// Passed as instructionsKey to the deck screen that HandleChooseFromHand opens.
    /// </summary>
    const string defaultInstructionKey = "ScreenDeck_Select_Instructions";

    /// <summary>
    /// Formats used by GetForgeNotificationText. The sign comes from which format is picked, and
    /// {0} receives the absolute count, so the number itself is never written as negative.
    /// </summary>
    const string minusForgeFormatNotif = "-{0}<sprite name=\"Forge\">";
    const string plusForgeFormatNotif = "+{0}<sprite name=\"Forge\">";

    /// <summary>
    /// One-shot flag. It is raised when forge points are really spent on a monster or equipment
    /// card, and the next ShowCharacterForgedNotification call clears it whether or not that call
    /// shows anything. Because it is static, every caller shares it.
    /// </summary>
    static bool CharacterForgedNotificationEnabled = false;

    /// <summary>
    /// Reports whether a card could take the balance-data forge upgrade. The test uses only that
    /// upgrade's own filters, with no extra mask. When there is no forge upgrade data it falls back
    /// to accepting monster or equipment cards.
    /// </summary>
    public static bool IsCardOfInterest(CardState cardState, ICoreGameManagers coreGameManagers)
    {
        CardUpgradeData forgeUpgradeData = coreGameManagers.GetAllGameData().GetBalanceData().GetForgeUpgradeData();
        if (forgeUpgradeData != null)
        {
            return !RejectCardFilterFunc(cardState, forgeUpgradeData, null);
        }
        else
        {
            return cardState.IsMonsterCard() || cardState.IsEquipmentCard();
        }
    }

    // Stat 0 == bonus damage, stat 1 == bonus status count
    public static void GetForgeUpgradeStatValues(out int bonusStat0, out int bonusStat1)
    {
        // Both outputs start at zero, so an early return that finds no data leaves 0 and 0.
        bonusStat0 = 0;
        bonusStat1 = 0;

        AllGameManagers allGameManagers = GameObjectUtil.OrNull(AllGameManagers.Instance);
        SaveManager saveManager = allGameManagers?.GetSaveManager();
        // Without the global managers instance there is no room or balance data to read, so the
        // zeros stand.
        if (allGameManagers == null)
        {
            return;
        }

        RoomManager roomManager = allGameManagers.GetRoomManager();
        if (roomManager != null)
        {    
            // The first room that holds a monster with a forge upgrade modifier overrides the
            // balance-data values. Later rooms are not examined.
            for (int i = 0; i < roomManager.GetNumRooms(); ++i)
            {
                RoomState room = roomManager.GetRoom(i);
                if (room != null && room.TryGetCharacterWithRoomModifier(Team.Type.Monsters, out CharacterState _, out IRoomStateForgeUpgradeModifier roomStateFU))
                {
                    CardUpgradeData upgradeData = roomStateFU.GetUpgradeDataModification();
                    if (upgradeData != null)
                    {
                        bonusStat0 = upgradeData.GetBonusDamage();
                        // Only the first status effect upgrade's count is reported. An upgrade
                        // with no status effects yields 0.
                        bonusStat1 = upgradeData.GetStatusEffectUpgrades().Count > 0 ? upgradeData.GetStatusEffectUpgrades()[0].count : 0;
                    }
                    // This return happens even when the modifier supplies no data. In that case
                    // such a room yields 0 and 0 rather than falling back to the balance data.
                    return;
                }
            }
        }

        // Reached only when no room modifier was found. It uses the general forge upgrade from
        // balance data.
        CardUpgradeData generalForgeUpgradeData = allGameManagers.GetAllGameData().GetBalanceData().GetForgeUpgradeData();
        if (generalForgeUpgradeData != null)
        {
            bonusStat0 = generalForgeUpgradeData.GetBonusDamage();
            bonusStat1 = generalForgeUpgradeData.GetStatusEffectUpgrades().Count > 0 ? generalForgeUpgradeData.GetStatusEffectUpgrades()[0].count : 0; ;
        }
    }

    /// <summary>
    /// Example: -3 picks the minus format and formats Math.Abs(-3) = 3, giving "-3" followed by the
    /// forge sprite tag. Zero and positive values use the plus format, so 0 gives "+0".
    /// </summary>
    public static string GetForgeNotificationText(int forgeCount)
    {
        return string.Format(forgeCount < 0 ? minusForgeFormatNotif : plusForgeFormatNotif, Math.Abs(forgeCount));
    }

    /// <summary>
    /// Spends all current forge points on one card, or previews the effect when the save manager is
    /// in preview mode. It stops without effect when there are no points, no balance forge data, or
    /// when the card fails the forge data's filters. In preview it applies upgrades to the drop
    /// target's character for equipment and shows the result on the hand card UI. Otherwise it
    /// resets the points and applies the upgrades to the card itself.
    /// </summary>
    public static IEnumerator ApplyForgePointsUpgradeToCard(CardState chosenCardState, SpawnPoint dropLocation, CardUpgradeLifetime upgradeLifetime, ICoreGameManagers coreGameManagers)
    {
        CardManager cardManager = coreGameManagers.GetCardManager();
        SaveManager saveManager = coreGameManagers.GetSaveManager();

        int forgePoints = saveManager.GetForgePoints();
        // Only exactly zero ends early here. With zero points the upgrade lists would be empty
        // anyway.
        if (forgePoints == 0)
        {
            yield break;
        }

        CardUpgradeData forgeUpgradeData = coreGameManagers.GetAllGameData().GetBalanceData().GetForgeUpgradeData();
        if (forgeUpgradeData == null)
        {
            yield break;
        }
        // This is the same rejection test as IsCardOfInterest, with no extra mask. A card that
        // IsCardOfInterest reports as not of interest is therefore never forged here.
        if (RejectCardFilterFunc(chosenCardState, forgeUpgradeData, null))
        {
            yield break;
        }

        using LansaLix.UsingGenericPoolObject<List<CardUpgradeState>> _ = LansaLix.GenericPools.GetList(out List<CardUpgradeState> forgeUpgradeStates);
        using LansaLix.UsingGenericPoolObject<List<CardUpgradeState>> __ = LansaLix.GenericPools.GetList(out List<CardUpgradeState> permForgeUpgradeStates);
        // Fills the temporary and permanent lists from balance data, any room modifier and relic
        // effects. In preview, each state is pre-scaled by forgePoints as a single entry and
        // nothing goes to the permanent list. Otherwise each state appears forgePoints times.
        GetForgeUpgradeStates(chosenCardState, forgeUpgradeData, forgePoints, coreGameManagers, forgeUpgradeStates, permForgeUpgradeStates);

        // on-forge cards special exception
        if (saveManager.PreviewMode)
        {
            // The preview branch never fires OnForge triggers. So for a card whose OnForge effect
            // adds an upgrade that scales per forge point, that upgrade is built here and scaled
            // by forgePoints to include it in the preview.
            if (chosenCardState.TryGetCardTriggerEffectState(CardTriggerType.OnForge, out CardTriggerEffectState cteState)
                && cteState.TryGetCardEffectState(out CardEffectAddUpgradeToCurrentCard cardEffectAddUpgradeToCurrentCard, out CardEffectState cardEffectState)
                && cardEffectAddUpgradeToCurrentCard.IsUpgradeScalingPerForgePoint(cardEffectState))
            {
                CardUpgradeData cardUpgradeData = cardEffectState.GetParamCardUpgradeData();
                if (cardUpgradeData != null)
                {
                    // A fresh state is set up, so the scaling in AddUpgradeStateToList multiplies
                    // this new object.
                    CardUpgradeState cardUpgradeState = new CardUpgradeState();
                    cardUpgradeState.Setup(cardUpgradeData, false, false);
                    AddUpgradeStateToList(cardUpgradeState, forgePoints, preview: true, forgeUpgradeStates);
                }
            }

            // For equipment dropped on a character, the preview first makes room on that character
            // and then applies each upgrade state to it, waiting on each step in order.
            if (chosenCardState.IsEquipmentCard())
            {
                CharacterState attachTarget = dropLocation?.GetCharacterState();
                if (attachTarget != null)
                {
                    yield return attachTarget.RemoveEquipmentToMakeRoomForNewEquipment(chosenCardState, coreGameManagers);

                    foreach (CardUpgradeState cardUpgradeState in forgeUpgradeStates)
                    {
                        yield return attachTarget.ApplyCardUpgrade(cardUpgradeState);
                    }
                }
            }

            // the card may not be in the player's hand, in which case there is no card UI to preview the upgrade on
            if (cardManager.GetCardInHand(chosenCardState) != null)
            {
                // Each state gets a fresh GUID id before being applied. After the selected card UI
                // is updated, the same state objects are removed from the card's temporary
                // modifiers.
                foreach (CardUpgradeState cardUpgradeState in forgeUpgradeStates)
                {
                    cardUpgradeState.SetCardUpgradeDataId(Guid.NewGuid().ToString());
                    chosenCardState.ApplyTemporaryUpgrade(upgradeState: cardUpgradeState, saveManager: null, id: null);
                }
                // Pushes the card state, with the preview upgrades on it, to the selected card's
                // UI. This must happen between applying the upgrades and removing them.
                coreGameManagers.GetHandUI().ApplyStateToSelectedCardUI(chosenCardState);
                foreach (CardUpgradeState cardUpgradeState in forgeUpgradeStates)
                {
                    chosenCardState.RemoveUpgrade(cardUpgradeState, chosenCardState.GetTemporaryCardStateModifiers());
                }
            }
        }
        else
        {
            // Recorded first so that ShowCharacterForgedNotification can read it as the amount to
            // display.
            chosenCardState.SetLastForgedAmount(forgePoints);
            // A monster card only raises the notification flag, leaving the next
            // ShowCharacterForgedNotification call to show it. Equipment shows the notification at
            // once on the drop target's character, which also clears the flag.
            if (chosenCardState.IsMonsterCard())
            {
                CharacterForgedNotificationEnabled = true;
            }
            else if (chosenCardState.IsEquipmentCard())
            {
                CharacterForgedNotificationEnabled = true;
                ShowCharacterForgedNotification(dropLocation?.GetCharacterState(), chosenCardState);
            }
            // forgePoints was read before the reset below, so the run stat and the upgrade loops
            // both use the full count.
            saveManager.SetRunStat(RunStat.StatType.MaxForgePointsSpent, forgePoints);

            GameObjectUtil.OrNull(AllGameManagers.Instance)?.GetSoundManager().PlaySfx("UI_ForgePoints_Spend_Normal");
            // The points are reset before the OnForge triggers at the end, so the saved count is
            // already zero when those triggers run.
            saveManager.ResetForgePoints();
            
            // Outside preview, each list holds the same state object once per forge point, so
            // these loops apply it forgePoints times. Example: 3 points with no permanent room
            // modifier give three temporary applications of the base upgrade, plus three of each
            // matching relic upgrade.
            foreach (CardUpgradeState cardUpgradeState in forgeUpgradeStates)
            {
                chosenCardState.ApplyTemporaryUpgrade(upgradeState: cardUpgradeState, saveManager: null, id: null);
            }
            foreach (CardUpgradeState cardUpgradeState in permForgeUpgradeStates)
            {
                // Permanent states come only from a permanent room modifier. They are applied to
                // the card with the upgrade animation suppressed.
                chosenCardState.ApplyPermanentUpgrade(cardUpgradeState, saveManager, ignoreUpgradeAnimation: true);
            }

            // The text and hand UI are refreshed after all upgrades and before the OnForge
            // triggers fire.
            chosenCardState.UpdateCardBodyText();
            cardManager.RefreshCardInHand(chosenCardState, cleanupTweens: true, resetHandState: false);

            CombatManager combatManager = coreGameManagers.GetCombatManager();
            yield return combatManager.ApplyCardTriggers(CardTriggerType.OnForge, chosenCardState);
        }
    }

    /// <summary>
    /// Shows the negated last forged amount over the character, once per raised flag.
    /// </summary>
    public static void ShowCharacterForgedNotification(CharacterState character, CardState fromCard)
    {
        if (!CharacterForgedNotificationEnabled)
            return;

        // The flag is cleared before the null checks, so a call with a missing character or card
        // still consumes it.
        CharacterForgedNotificationEnabled = false;
        if (character == null || fromCard == null)
            return;

        // Negated so the popup reads as a spend. A card forged with 4 points shows "-4" with the
        // forge sprite.
        var amount = -fromCard.GetLastForgedAmount();
        var text = GetForgeNotificationText(amount);
        character.ShowNotification(text);
    }

    /// <summary>
    /// Unlike the character notification, the count keeps its own sign: 2 gives "+2" and -2 gives
    /// "-2". Without a popup notification manager nothing is shown.
    /// </summary>
    public static void ShowRoomForgedNotification(int forgePoints, RoomState room, ISystemManagers sysManagers, float delay = 0.0f)
    {
        PopupNotificationManager popupNotificationManager = sysManagers.GetPopupNotificationManager();
        if (popupNotificationManager != null)
        {
            string text = GetForgeNotificationText(forgePoints);

            popupNotificationManager.ShowNotification(
                new PopupNotificationUI.NotificationData()
                {
                    text = text,
                    colorType = ColorDisplayData.ColorType.Default,
                    source = PopupNotificationUI.Source.Room
                }, delay, room);
        }
    }

    /// <summary>
    /// Counts the cards a forge effect in this mode would reach, using the same hand-versus-deck
    /// choice as HandleForge. Modes not listed, such as AdjustForgePoints, count 0.
    /// </summary>
    public static int GetNumCardTargets(CardUpgradeData forgeUpgradeData, CardUpgradeMaskData forgeUpgradeFilter, ForgeTargetMode targetMode, ICoreGameManagers coreGameManagers)
    {
        using LansaLix.UsingGenericPoolObject<List<CardState>> _ = LansaLix.GenericPools.GetList(out List<CardState> targetCardsOut);

        switch (targetMode)
        {
            case ForgeTargetMode.ChooseFromHand:
            case ForgeTargetMode.RandomFromHand:
            case ForgeTargetMode.AllInHand:
                TryGetValidTargetCardsFromHand(forgeUpgradeData, forgeUpgradeFilter, coreGameManagers, targetCardsOut);
                break;
            // The hand takes priority. Deck cards are counted only when no hand card passes the
            // filters, matching the hand-first choice in HandleForge.
            case ForgeTargetMode.RandomFromHandOrDeck:
                if (HasValidTargetCardInHand(forgeUpgradeData, forgeUpgradeFilter, coreGameManagers))
                {
                    TryGetValidTargetCardsFromHand(forgeUpgradeData, forgeUpgradeFilter, coreGameManagers, targetCardsOut);
                }
                else
                {
                    TryGetValidTargetCardsFromDeck(forgeUpgradeData, forgeUpgradeFilter, coreGameManagers, targetCardsOut);
                }
                break;
            // Both sources are appended to the same list, so the count is the hand matches plus
            // the draw and discard pile matches.
            case ForgeTargetMode.AllInHandAndDeck:
                TryGetValidTargetCardsFromHand(forgeUpgradeData, forgeUpgradeFilter, coreGameManagers, targetCardsOut);
                TryGetValidTargetCardsFromDeck(forgeUpgradeData, forgeUpgradeFilter, coreGameManagers, targetCardsOut);
                break;
        }
        
        return targetCardsOut.Count;
    }

    /// <summary>
    /// Stops at the first hand card that passes both the forge data's filters and the optional
    /// extra mask. A null forgeUpgradeData means nothing can be forged.
    /// </summary>
    public static bool HasValidTargetCardInHand(CardUpgradeData forgeUpgradeData, CardUpgradeMaskData forgeUpgradeFilter, ICoreGameManagers coreGameManagers)
    {
        if (forgeUpgradeData == null)
        {
            return false;
        }

        CardManager cardManager = coreGameManagers.GetCardManager();

        foreach (CardState cardState in cardManager.GetHand(shouldCopy: false))
        {
            if (!CardForgeHelper.RejectCardFilterFunc(cardState, forgeUpgradeData, forgeUpgradeFilter))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The deck here means the draw pile and then the discard pile. The first passing card in
    /// either pile ends the search.
    /// </summary>
    public static bool HasValidTargetCardInDeck(CardUpgradeData forgeUpgradeData, CardUpgradeMaskData forgeUpgradeFilter, ICoreGameManagers coreGameManagers)
    {
        if (forgeUpgradeData == null)
        {
            return false;
        }

        CardManager cardManager = coreGameManagers.GetCardManager();

        foreach (CardState cardState in cardManager.GetDrawPile(shouldCopy: false))
        {
            if (!CardForgeHelper.RejectCardFilterFunc(cardState, forgeUpgradeData, forgeUpgradeFilter))
            {
                return true;
            }
        }

        foreach (CardState cardState in cardManager.GetDiscardPile(shouldCopy: false))
        {
            if (!CardForgeHelper.RejectCardFilterFunc(cardState, forgeUpgradeData, forgeUpgradeFilter))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The hand is checked for every mode. The draw and discard piles extend the check only for
    /// RandomFromHandOrDeck and AllInHandAndDeck.
    /// </summary>
    public static bool HasValidTargetCards(ForgeTargetMode targetMode, CardUpgradeData forgeUpgradeData, CardUpgradeMaskData forgeUpgradeFilter, ICoreGameManagers coreGameManagers)
    {
        if (forgeUpgradeData == null)
        {
            return false;
        }

        if (HasValidTargetCardInHand(forgeUpgradeData, forgeUpgradeFilter, coreGameManagers))
        {
            return true;
        }

        if(targetMode == ForgeTargetMode.RandomFromHandOrDeck || targetMode == ForgeTargetMode.AllInHandAndDeck)
        {
            if (HasValidTargetCardInDeck(forgeUpgradeData, forgeUpgradeFilter, coreGameManagers))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Appends matching hand cards without clearing targetCardsOut. The result reports whether the
    /// list is non-empty afterward, which also counts any entries the caller added before.
    /// </summary>
    public static bool TryGetValidTargetCardsFromHand(CardUpgradeData forgeUpgradeData, CardUpgradeMaskData forgeUpgradeFilter, ICoreGameManagers coreGameManagers, List<CardState> targetCardsOut)
    {
        CardManager cardManager = coreGameManagers.GetCardManager();

        foreach (CardState cardState in cardManager.GetHand(shouldCopy: false))
        {
            if (!CardForgeHelper.RejectCardFilterFunc(cardState, forgeUpgradeData, forgeUpgradeFilter))
            {
                targetCardsOut.Add(cardState);
            }
        }

        return targetCardsOut.Count > 0;
    }

    /// <summary>
    /// Appends draw pile matches and then discard pile matches, in that order. Like the hand
    /// version, it does not clear the list, and its result reflects the whole list.
    /// </summary>
    public static bool TryGetValidTargetCardsFromDeck(CardUpgradeData forgeUpgradeData, CardUpgradeMaskData forgeUpgradeFilter, ICoreGameManagers coreGameManagers, List<CardState> targetCardsOut)
    {
        CardManager cardManager = coreGameManagers.GetCardManager();

        foreach (CardState cardState in cardManager.GetDrawPile(shouldCopy: false))
        {
            if (!CardForgeHelper.RejectCardFilterFunc(cardState, forgeUpgradeData, forgeUpgradeFilter))
            {
                targetCardsOut.Add(cardState);
            }
        }

        foreach (CardState cardState in cardManager.GetDiscardPile(shouldCopy: false))
        {
            if (!CardForgeHelper.RejectCardFilterFunc(cardState, forgeUpgradeData, forgeUpgradeFilter))
            {
                targetCardsOut.Add(cardState);
            }
        }

        return targetCardsOut.Count > 0;
    }

    /// <summary>
    /// Builds the upgrade states that a forge-point spend will apply. The base state starts from
    /// balance data. The first room with a monster carrying a forge upgrade modifier can replace
    /// its data and, outside preview, route it to the permanent list. Each relic effect that
    /// modifies forge upgrades adds a temporary state when the chosen card passes that relic's
    /// upgrade filters. Returns whether either list received anything.
    /// </summary>
    static bool GetForgeUpgradeStates(CardState chosenCardState, CardUpgradeData forgeUpgradeData, int forgePoints, ICoreGameManagers coreGameManagers,
        List<CardUpgradeState> outTempForgeUpgradeStates, List<CardUpgradeState> outPermForgeUpgradeStates)
    {
        SaveManager saveManager = coreGameManagers.GetSaveManager();
        RoomManager roomManager = coreGameManagers.GetRoomManager();

        CardUpgradeState baseForgeUpgradeState = new CardUpgradeState();
        baseForgeUpgradeState.Setup(forgeUpgradeData, false, false);

        bool isPermanentModification = false;
        for (int i = 0; i < roomManager.GetNumRooms(); ++i)
        {
            RoomState room = roomManager.GetRoom(i);
            if (room != null && room.TryGetCharacterWithRoomModifier(Team.Type.Monsters, out CharacterState _, out IRoomStateForgeUpgradeModifier roomStateFU))
            {
                // Taken from the first matching room even when it supplies no upgrade data. In
                // that case the balance-data state goes to whichever list this flag selects.
                isPermanentModification = roomStateFU.isPermanent && !saveManager.PreviewMode; // Preview should never be permanent
                CardUpgradeData upgradeData = roomStateFU.GetUpgradeDataModification();
                if (upgradeData != null)
                {
                    baseForgeUpgradeState = new CardUpgradeState();
                    baseForgeUpgradeState.Setup(upgradeData, false, false);
                }
                // Only the first matching room counts, the same rule as in
                // GetForgeUpgradeStatValues.
                break;
            }
        }
        AddUpgradeStateToList(baseForgeUpgradeState, forgePoints, saveManager.PreviewMode, isPermanentModification ? outPermForgeUpgradeStates : outTempForgeUpgradeStates);

        // Relic states always go to the temporary list, regardless of any permanent room modifier.
        foreach (IRelicEffect relicEffect in saveManager.GetAllRelics().SelectMany(x => x.GetEffects()))
        {
            if (relicEffect is IModifyForgeUpgradeRelicEffect forgeUpgradeRelic && forgeUpgradeRelic.GetUpgradeDataModification() is CardUpgradeData forgeUpgradeDataModification)
            {
                // A null card, as passed for a unit without a spawner card, skips the relic's
                // filters, so every forge-modifying relic contributes.
                if (chosenCardState == null || !RejectCardFilterFunc(chosenCardState, forgeUpgradeDataModification, null))
                {
                    CardUpgradeState upgradeState = new CardUpgradeState();
                    upgradeState.Setup(forgeUpgradeDataModification, false, false);
                    AddUpgradeStateToList(upgradeState, forgePoints, saveManager.PreviewMode, outTempForgeUpgradeStates);
                }
            }
        }

        return (outTempForgeUpgradeStates.Count + outPermForgeUpgradeStates.Count > 0);
    }

    /// <summary>
    /// Preview mode makes one scaled entry. Otherwise the same state object is added forgePoints
    /// times, so every entry is one shared instance and nothing is scaled. In that path,
    /// forgePoints of 0 or less adds nothing.
    /// </summary>
    static void AddUpgradeStateToList(CardUpgradeState upgradeState, int forgePoints, bool preview, List<CardUpgradeState> outUpgradeStateList)
    {
        // instead of setting up N copies of the upgrade, set it up once and mult the values by forgePoints
        if (preview)
        {
            // Example with 3 points: 2 attack damage becomes 6, and 5 bonus HP becomes 15.
            upgradeState.SetAttackDamage(upgradeState.GetAttackDamage() * forgePoints);
            upgradeState.SetAdditionalHP(upgradeState.GetAdditionalHP() * forgePoints);
            foreach (StatusEffectStackData stackData in upgradeState.GetStatusEffectUpgrades())
            {
                // Adds count times (forgePoints - 1) stacks on top of the count the state already
                // holds, so the total is count times forgePoints. With 2 stacks and 3 points, 4
                // are added, for 6.
                upgradeState.AddStatusEffectUpgradeStacks(stackData.statusId, stackData.count * (forgePoints - 1));
            }
            outUpgradeStateList.Add(upgradeState);
        }
        else
        {
            for (int i = 0; i < forgePoints; i++)
            {
                outUpgradeStateList.Add(upgradeState);
            }
        }
    }

    /// <summary>
    /// Returns true to reject a card. A card is rejected when there is no forge data, when there is
    /// no relic manager to evaluate filters with, when any of the forge data's own filters fails,
    /// or when the optional extra mask fails.
    /// </summary>
    static bool RejectCardFilterFunc(CardState cardState, CardUpgradeData forgeUpgradeData, CardUpgradeMaskData forgeUpgradeFilter)
    {
        if (forgeUpgradeData == null)
            return true;

        // Filters are evaluated with the relic manager, so without the global managers instance
        // every card is rejected.
        RelicManager relicManager = GameObjectUtil.OrNull(AllGameManagers.Instance)?.GetRelicManager();
        if (relicManager == null)
            return true;


        foreach (CardUpgradeMaskData cardUpgradeFilter in forgeUpgradeData.GetFilters())
        {
            if (!cardUpgradeFilter.FilterCard(cardState, relicManager))
                return true;
        }

        if (forgeUpgradeFilter != null && !forgeUpgradeFilter.FilterCard(cardState, relicManager))
            return true;

        return false;
    }

    /// <summary>
    /// Entry point for forge card effects. It routes to the handler for the target mode and waits
    /// for it to finish. Modes not listed do nothing.
    /// </summary>
    public static IEnumerator HandleForge(ForgeTargetMode targetMode, int forgeCount, CardUpgradeData forgeUpgradeData, CardUpgradeMaskData forgeUpgradeFilter,
        CardUpgradeLifetime upgradeLifetime, CardState cardStatePlayed, ICoreGameManagers coreGameManagers)
    {
        switch (targetMode)
        {
            case ForgeTargetMode.ChooseFromHand:
                yield return HandleChooseFromHand(forgeUpgradeData, forgeUpgradeFilter, forgeCount, upgradeLifetime, cardStatePlayed, coreGameManagers);
                break;
            case ForgeTargetMode.RandomFromHand:
                yield return HandleRandomFromHand(forgeUpgradeData, forgeUpgradeFilter, forgeCount, upgradeLifetime, cardStatePlayed, coreGameManagers);
                break;
            case ForgeTargetMode.AllInHand:
                yield return HandleAllInHand(forgeUpgradeData, forgeUpgradeFilter, forgeCount, upgradeLifetime, cardStatePlayed, coreGameManagers);
                break;
            // Prefers a random hand card. It falls back to a random draw or discard pile card only
            // when the hand has no valid target, and does nothing when neither has one.
            case ForgeTargetMode.RandomFromHandOrDeck:
                if (HasValidTargetCardInHand(forgeUpgradeData, forgeUpgradeFilter, coreGameManagers))
                {
                    yield return HandleRandomFromHand(forgeUpgradeData, forgeUpgradeFilter, forgeCount, upgradeLifetime, cardStatePlayed, coreGameManagers);
                }
                else if(HasValidTargetCardInDeck(forgeUpgradeData, forgeUpgradeFilter, coreGameManagers))
                {
                    yield return HandleRandomFromDeck(forgeUpgradeData, forgeUpgradeFilter, forgeCount, upgradeLifetime, cardStatePlayed, coreGameManagers);
                }
                break;
            // Unlike the random mode, both the hand and the deck are forged when each has valid
            // targets, hand first.
            case ForgeTargetMode.AllInHandAndDeck:
                if (HasValidTargetCardInHand(forgeUpgradeData, forgeUpgradeFilter, coreGameManagers))
                {
                    yield return HandleAllInHand(forgeUpgradeData, forgeUpgradeFilter, forgeCount, upgradeLifetime, cardStatePlayed, coreGameManagers);
                }
                if (HasValidTargetCardInDeck(forgeUpgradeData, forgeUpgradeFilter, coreGameManagers))
                {
                    yield return HandleAllInDeck(forgeUpgradeData, forgeUpgradeFilter, forgeCount, upgradeLifetime, cardStatePlayed, coreGameManagers);
                }
                break;
            // Upgrades no card. Instead, forgeCount is passed to the save manager's forge point
            // adjustment along with the played card.
            case ForgeTargetMode.AdjustForgePoints:
                SaveManager saveManager = coreGameManagers.GetSaveManager();
                saveManager.AdjustForgePoints(forgeCount, cardStatePlayed);
                break;
        }
    }

    /// <summary>
    /// Opens the deck screen on the hand so the player picks one card to forge, waits for that
    /// choice, then plays the enhance effect and fires OnForge triggers. It ends at once when there
    /// is no forge data or no screen manager.
    /// </summary>
    public static IEnumerator HandleChooseFromHand(
        CardUpgradeData forgeUpgradeData, CardUpgradeMaskData forgeUpgradeFilter, int forgeCount, CardUpgradeLifetime upgradeLifetime,
        CardState cardStatePlayed, ICoreGameManagers coreGameManagers, string titleKey = "")
    {
        if (forgeUpgradeData == null)
        {
            yield break;
        }

        CombatManager combatManager = coreGameManagers.GetCombatManager();
        CardManager cardManager = coreGameManagers.GetCardManager();
        RelicManager relicManager = coreGameManagers.GetRelicManager();

        ScreenManager screenManager = GameObjectUtil.OrNull(AllGameManagers.Instance)?.GetScreenManager();
        if (screenManager == null)
        {
            yield break;
        }

        // The delegate below captures this variable, and the coroutine polls it each frame, so the
        // wait lasts until a card is chosen.
        CardState chosenCardState = null;

        screenManager.SetScreenActive(ScreenName.Deck, active: true, (IScreen screen) =>
        {
            if (screen is DeckScreen deckScreen)
            {
                // Cancel is hidden, so the wait below ends only through a choice. filterFunc
                // receives RejectCardFilterFunc's result, which is true for cards that fail the
                // filters.
                DeckScreen.Params parameters = new DeckScreen.Params()
                {
                    mode = DeckScreen.Mode.CardEffectSelection,
                    targetMode = TargetMode.Hand,
                    showCancel = false,
                    titleKey = titleKey,
                    instructionsKey = defaultInstructionKey,
                    cardUpgradeData = forgeUpgradeData,
                    filterFunc = (CardState cardState) =>
                    {
                        return RejectCardFilterFunc(cardState, forgeUpgradeData, forgeUpgradeFilter);
                    }
                };

                deckScreen.Setup(parameters);
                deckScreen.AddDeckScreenCardStateChosenDelegate((CardState chosen) =>
                {
                    // The upgrade is applied inside the delegate, before the screen closes and
                    // before the coroutine resumes, so it is done before the FX below starts.
                    chosenCardState = chosen;
                    ApplyUpgrade(forgeUpgradeData, forgeCount, upgradeLifetime, cardStatePlayed, chosenCardState, coreGameManagers);

                    screenManager.SetScreenActive(ScreenName.Deck, false);
                });
            }
        });

        // Checked once per frame, because yield return null resumes on the next frame.
        while (chosenCardState == null)
        {
            yield return null;
        }

        // The chosen card may have no hand UI. In that case the FX is skipped, but the triggers
        // still fire.
        CardUI cardUI = cardManager.GetCardInHand(chosenCardState);
        if (cardUI != null)
        {
            cardUI.ResetEnhanceFX();
            cardUI.ShowEnhanceFX();
            yield return CoreUtil.WaitForSecondsOrBreak(.25f);
            cardUI.ResetEnhanceFX();
        }

        yield return combatManager.ApplyCardTriggers(CardTriggerType.OnForge, chosenCardState);
    }

    /// <summary>
    /// Forges one random valid hand card, chosen with the battle RNG. During the player action
    /// phase, the card is first animated out of the hand.
    /// </summary>
    public static IEnumerator HandleRandomFromHand(
        CardUpgradeData forgeUpgradeData, CardUpgradeMaskData forgeUpgradeFilter, int forgeCount, CardUpgradeLifetime upgradeLifetime, CardState cardStatePlayed, ICoreGameManagers coreGameManagers)
    {
        if (forgeUpgradeData == null)
        {
            yield break;
        }

        CombatManager combatManager = coreGameManagers.GetCombatManager();
        CardManager cardManager = coreGameManagers.GetCardManager();
        HandUI handUI = coreGameManagers.GetHandUI();

        using LansaLix.UsingGenericPoolObject<List<CardState>> _ = LansaLix.GenericPools.GetList(out List<CardState> targetCardsOut);

        if (TryGetValidTargetCardsFromHand(forgeUpgradeData, forgeUpgradeFilter, coreGameManagers, targetCardsOut))
        {
            CardState chosenCardState = targetCardsOut.RandomElement(RngId.Battle);

            CardUI cardUI = cardManager.GetCardInHand(chosenCardState);
            // The forged-from-hand tween plays only during the player action phase. The same check
            // gates the hand reposition at the end.
            if (combatManager.IsPlayerActionPhase())
            {
                Tween tweenOff = cardUI.AnimateForgedFromHand();
                yield return tweenOff.WaitForCompletion();
            }

            cardUI.ResetEnhanceFX();
            cardUI.ShowEnhanceFX();

            // The upgrade comes after the FX starts and before the OnForge triggers, so the
            // triggers run on the upgraded card.
            ApplyUpgrade(forgeUpgradeData, forgeCount, upgradeLifetime, cardStatePlayed, chosenCardState, coreGameManagers);

            yield return combatManager.ApplyCardTriggers(CardTriggerType.OnForge, chosenCardState);

            // The pause length comes from the balance animation timing, shared with
            // HandleAllInHand.
            yield return CoreUtil.WaitForSecondsOrBreak(GetPostForgePauseTime(coreGameManagers));
            if (combatManager.IsPlayerActionPhase())
            {
                handUI.RepositionCards();
            }
        }
    }

    /// <summary>
    /// Forges one random valid card from the draw or discard pile and starts its pile animation
    /// without yielding on it.
    /// </summary>
    public static IEnumerator HandleRandomFromDeck(
            CardUpgradeData forgeUpgradeData, CardUpgradeMaskData forgeUpgradeFilter, int forgeCount, CardUpgradeLifetime upgradeLifetime, CardState cardStatePlayed, ICoreGameManagers coreGameManagers)
    {
        if (forgeUpgradeData == null)
        {
            yield break;
        }

        CombatManager combatManager = coreGameManagers.GetCombatManager();
        CardManager cardManager = coreGameManagers.GetCardManager();
        SaveManager saveManager = coreGameManagers.GetSaveManager();
        AllGameData allGameData = coreGameManagers.GetAllGameData();
        HandUI handUI = coreGameManagers.GetHandUI();

        using LansaLix.UsingGenericPoolObject<List<CardState>> _ = LansaLix.GenericPools.GetList(out List<CardState> targetCardsOut);

        if (TryGetValidTargetCardsFromDeck(forgeUpgradeData, forgeUpgradeFilter, coreGameManagers, targetCardsOut))
        {
            CardState chosenCardState = targetCardsOut.RandomElement(RngId.Battle);

            CardData cardData = allGameData.FindCardData(chosenCardState.GetCardDataID());
            // Any card not in the draw pile is treated as coming from the discard pile, since
            // TryGetValidTargetCardsFromDeck only collects those two piles.
            CardPile sourcePile = cardManager.IsCardInDrawPile(chosenCardState) ? CardPile.DeckPile : CardPile.DiscardPile;

            // Falls back to the world origin when the game screen is unavailable.
            Vector3 pileWorldPosition = Vector3.zero;
            GameScreen gameScreen = GameObjectUtil.OrNull(AllGameManagers.Instance)?.GetGameScreen();
            if (gameScreen != null)
            {
                pileWorldPosition = (sourcePile == CardPile.DeckPile) ? gameScreen.GetDrawPileLocation() : gameScreen.GetDiscardPileLocation();
            }

            CardAnimator.CardAnimationParameters cardAnimParams = CardAnimator.CardAnimationParameters.FromCardState(chosenCardState, handUI, pileWorldPosition, Vector3.zero, HandUI.DiscardEffect.None);
            cardAnimParams.sourcePile = sourcePile;
            // The after-upgrade state is computed from the card before ApplyUpgrade changes it,
            // and it uses forgeUpgradeData as passed.
            cardAnimParams.cardStateAfterUpgrade = CardManager.GetUpgradedCardState(cardData, chosenCardState, forgeUpgradeData, saveManager, allGameData);
            CardAnimator.AnimateForgedFromDeck(cardAnimParams);

            ApplyUpgrade(forgeUpgradeData, forgeCount, upgradeLifetime, cardStatePlayed, chosenCardState, coreGameManagers);

            yield return combatManager.ApplyCardTriggers(CardTriggerType.OnForge, chosenCardState);
        }
    }

    /// <summary>
    /// Forges every valid hand card. It animates all of them out together, then upgrades and
    /// triggers each in turn, pauses, clears the FX and repositions the hand.
    /// </summary>
    public static IEnumerator HandleAllInHand(
        CardUpgradeData forgeUpgradeData, CardUpgradeMaskData forgeUpgradeFilter, int forgeCount, CardUpgradeLifetime upgradeLifetime, CardState cardStatePlayed, ICoreGameManagers coreGameManagers)
    {
        if (forgeUpgradeData == null)
        {
            yield break;
        }

        CombatManager combatManager = coreGameManagers.GetCombatManager();
        CardManager cardManager = coreGameManagers.GetCardManager();
        HandUI handUI = coreGameManagers.GetHandUI();

        Sequence handTweenOff = DOTween.Sequence();

        using LansaLix.UsingGenericPoolObject<List<CardState>> _ = LansaLix.GenericPools.GetList(out List<CardState> targetCardsOut);

        if (TryGetValidTargetCardsFromHand(forgeUpgradeData, forgeUpgradeFilter, coreGameManagers, targetCardsOut))
        {
            for (int i = 0; i < targetCardsOut.Count; i++)
            {
                CardState cardState = targetCardsOut[i];
                CardUI cardUI = cardManager.GetCardInHand(cardState);

                Sequence tween = cardUI.AnimateForgedFromHand();
                // Staggers each card's start by 0.1 seconds per index, so the third card (index 2)
                // waits 0.2 seconds. Joining the tweens into one sequence lets the coroutine wait
                // for all of them at once.
                tween.PrependInterval(0.1f * i);

                handTweenOff.Join(tween);
            }

            yield return handTweenOff.WaitForCompletion();

            // Cards are upgraded in list order, and each card's OnForge triggers finish before the
            // next card is upgraded.
            foreach (CardState cardState in targetCardsOut)
            {
                CardUI cardUI = cardManager.GetCardInHand(cardState);
                cardUI.ResetEnhanceFX();
                cardUI.ShowEnhanceFX();

                ApplyUpgrade(forgeUpgradeData, forgeCount, upgradeLifetime, cardStatePlayed, cardState, coreGameManagers);

                yield return combatManager.ApplyCardTriggers(CardTriggerType.OnForge, cardState);
            }

            yield return CoreUtil.WaitForSecondsOrBreak(GetPostForgePauseTime(coreGameManagers));

            // The FX is reset only after the shared pause, so all enhanced cards show it together
            // until then.
            foreach (CardState cardState in targetCardsOut)
            {
                CardUI cardUI = cardManager.GetCardInHand(cardState);
                cardUI.ResetEnhanceFX();
            }

            // Repositions without checking the action phase, unlike HandleRandomFromHand.
            handUI.RepositionCards();
        }
    }

    /// <summary>
    /// Forges every valid draw and discard pile card one at a time. Each card gets its own pile
    /// animation, upgrade and OnForge triggers, followed by a 0.15 second gap.
    /// </summary>
    public static IEnumerator HandleAllInDeck(
        CardUpgradeData forgeUpgradeData, CardUpgradeMaskData forgeUpgradeFilter, int forgeCount, CardUpgradeLifetime upgradeLifetime, CardState cardStatePlayed, ICoreGameManagers coreGameManagers)
    {
        if (forgeUpgradeData == null)
        {
            yield break;
        }

        CombatManager combatManager = coreGameManagers.GetCombatManager();
        CardManager cardManager = coreGameManagers.GetCardManager();
        SaveManager saveManager = coreGameManagers.GetSaveManager();
        AllGameData allGameData = coreGameManagers.GetAllGameData();
        HandUI handUI = coreGameManagers.GetHandUI();

        using LansaLix.UsingGenericPoolObject<List<CardState>> _ = LansaLix.GenericPools.GetList(out List<CardState> targetCardsOut);

        if (TryGetValidTargetCardsFromDeck(forgeUpgradeData, forgeUpgradeFilter, coreGameManagers, targetCardsOut))
        {
            foreach (CardState cardState in targetCardsOut)
            {
                CardData cardData = allGameData.FindCardData(cardState.GetCardDataID());
                // Uses the same pile detection and fallback position as HandleRandomFromDeck.
                CardPile sourcePile = cardManager.IsCardInDrawPile(cardState) ? CardPile.DeckPile : CardPile.DiscardPile;

                Vector3 pileWorldPosition = Vector3.zero;
                GameScreen gameScreen = GameObjectUtil.OrNull(AllGameManagers.Instance)?.GetGameScreen();
                if (gameScreen != null)
                {
                    pileWorldPosition = (sourcePile == CardPile.DeckPile) ? gameScreen.GetDrawPileLocation() : gameScreen.GetDiscardPileLocation();
                }

                CardAnimator.CardAnimationParameters cardAnimParams = CardAnimator.CardAnimationParameters.FromCardState(cardState, handUI, pileWorldPosition, Vector3.zero, HandUI.DiscardEffect.None);
                cardAnimParams.sourcePile = sourcePile;
                cardAnimParams.cardStateAfterUpgrade = CardManager.GetUpgradedCardState(cardData, cardState, forgeUpgradeData, saveManager, allGameData);
                CardAnimator.AnimateForgedFromDeck(cardAnimParams);

                ApplyUpgrade(forgeUpgradeData, forgeCount, upgradeLifetime, cardStatePlayed, cardState, coreGameManagers);

                yield return combatManager.ApplyCardTriggers(CardTriggerType.OnForge, cardState);

                // The gap spaces out successive card animations. The last card also waits before
                // the coroutine ends.
                yield return CoreUtil.WaitForSecondsOrBreak(.15f);
            }
        }
    }

    /// <summary>
    /// Applies the forge upgrade forgeCount times to the chosen card, after raising the count by
    /// any forge count modifier traits on the played card. It then refreshes the card's text and
    /// hand UI.
    /// </summary>
    static void ApplyUpgrade(CardUpgradeData forgeUpgradeData, int forgeCount, CardUpgradeLifetime upgradeLifetime, CardState cardStatePlayed, CardState chosenCardState, ICoreGameManagers coreGameManagers)
    {
        CardManager cardManager = coreGameManagers.GetCardManager();
        CardStatistics cardStatistics = coreGameManagers.GetCardStatistics();
        HandUI handUI = coreGameManagers.GetHandUI();

        // the card being played may also have a count modifier applied
        if (cardStatePlayed != null)
        {
            // Example: forgeCount 2 with one modifier trait returning 1 makes 3 upgrade
            // applications. A null played card, or one without such traits, keeps the original
            // count.
            foreach (CardTraitState cardTraitState in cardStatePlayed.GetTraitStates())
            {
                if (cardTraitState is ICardTraitForgeCountModifier forgeCountModifier)
                {
                    forgeCount += forgeCountModifier.GetAdditionalForgeCount(cardStatistics);
                }
            }
        }

        // A count of 0 or less applies nothing, but the card is still refreshed below. Each pass
        // is temporary only for TemporaryUntilEndOfBattle.
        for (int forgeIdx = 0; forgeIdx < forgeCount; ++forgeIdx)
        {
            CardUpgradeHelper.TryApplyUpgradeToCard(chosenCardState, null, forgeUpgradeData,
                upgradeLifetime == CardUpgradeLifetime.TemporaryUntilEndOfBattle, false, coreGameManagers, out _);
        }

        chosenCardState.UpdateCardBodyText();
        cardManager.RefreshCardInHand(chosenCardState, cleanupTweens: true, resetHandState: false);
    }

    /// <summary>
    /// Spends all current forge points on a unit already on the field. Upgrade states are built as
    /// for cards, with the unit's spawner card used for the relic filters, and they are applied to
    /// the unit in both preview and real modes. Only outside preview are the points spent and the
    /// spawner card upgraded.
    /// </summary>
    public static IEnumerator ApplyForgePointsUpgradeToUnit(CharacterState chosenUnit, SpawnPoint dropLocation, UnitUpgradeLifetime upgradeLifetime, ICoreGameManagers coreGameManagers)
    {
        if(chosenUnit == null)
        {
            yield break;
        }

        CardUpgradeData forgeUpgradeData = coreGameManagers.GetAllGameData().GetBalanceData().GetForgeUpgradeData();
        if (forgeUpgradeData == null)
        {
            yield break;
        }

        CardManager cardManager = coreGameManagers.GetCardManager();
        CombatManager combatManager = coreGameManagers.GetCombatManager();
        SaveManager saveManager = coreGameManagers.GetSaveManager();

        int forgePoints = saveManager.GetForgePoints();
        if (forgePoints == 0)
        {
            yield break;
        }

        using LansaLix.UsingGenericPoolObject<List<CardUpgradeState>> _ = LansaLix.GenericPools.GetList(out List<CardUpgradeState> forgeUpgradeStates);
        using LansaLix.UsingGenericPoolObject<List<CardUpgradeState>> __ = LansaLix.GenericPools.GetList(out List<CardUpgradeState> permForgeUpgradeStates);
        // A unit without a spawner card passes null, which makes every forge-modifying relic
        // contribute.
        GetForgeUpgradeStates(chosenUnit.GetSpawnerCard(), forgeUpgradeData, forgePoints, coreGameManagers, forgeUpgradeStates, permForgeUpgradeStates);

        // Temporary states go on before permanent ones, each waited on in turn.
        // GetForgeUpgradeStates adds nothing to the permanent list in preview.
        foreach (CardUpgradeState cardUpgradeState in forgeUpgradeStates)
        {
            yield return chosenUnit.ApplyCardUpgrade(cardUpgradeState);
        }
        foreach (CardUpgradeState cardUpgradeState in permForgeUpgradeStates)
        {
            yield return chosenUnit.ApplyCardUpgrade(cardUpgradeState);
        }

        if (!saveManager.PreviewMode)
        {
            saveManager.SetRunStat(RunStat.StatType.MaxForgePointsSpent, forgePoints);

            GameObjectUtil.OrNull(AllGameManagers.Instance)?.GetSoundManager().PlaySfx("UI_ForgePoints_Spend_Normal");
            saveManager.ResetForgePoints();

            // Permanent states from a room modifier are saved to the spawner card whatever the
            // upgradeLifetime is.
            CardState permSpawnerCard = chosenUnit.GetSpawnerCard();
            if (permSpawnerCard != null)
            {
                foreach (CardUpgradeState cardUpgradeState in permForgeUpgradeStates)
                    permSpawnerCard.ApplyPermanentUpgrade(cardUpgradeState, saveManager, ignoreUpgradeAnimation: false);
            }

            // The lifetime only decides how the temporary states are copied onto the spawner card.
            // Other lifetime values copy nothing and fire no OnForge triggers, and the same holds
            // when the spawner card is missing.
            switch (upgradeLifetime)
            {
                case UnitUpgradeLifetime.TemporaryUntilEndOfBattle:
                    CardState spawnerCard = chosenUnit.GetSpawnerCard();
                    if (spawnerCard == null)
                        break;
                    foreach (CardUpgradeState cardUpgradeState in forgeUpgradeStates)
                        spawnerCard.ApplyTemporaryUpgrade(upgradeState: cardUpgradeState, saveManager: null, id: null);
                    yield return combatManager.ApplyCardTriggers(CardTriggerType.OnForge, spawnerCard);
                    break;
                case UnitUpgradeLifetime.Permanent:
                    CardState spawnerCardForPermanent = chosenUnit.GetSpawnerCard();
                    if (spawnerCardForPermanent == null)
                        break;
                    foreach (CardUpgradeState cardUpgradeState in forgeUpgradeStates)
                        spawnerCardForPermanent.ApplyPermanentUpgrade(cardUpgradeState, saveManager, ignoreUpgradeAnimation: false);
                    yield return combatManager.ApplyCardTriggers(CardTriggerType.OnForge, spawnerCardForPermanent);
                    break;
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Reuses the pre-discard reserve pause from the balance animation timing as the pause after a
    /// hand forge.
    /// </summary>
    static float GetPostForgePauseTime(ICoreGameManagers coreGameManagers)
    {
        return coreGameManagers.GetAllGameData().GetBalanceData().GetAnimationTimingData().preDiscardReservePause;
    }
}
