/*
 * Applies a configured card upgrade to a set of units and, depending on the upgrade lifetime, also
 * to the card that spawned each unit. ApplyEffect gathers targets through the overridable
 * CollectTargetsForUpgrade and builds a fresh upgrade state for each target. It lets the played
 * card's traits see that state, applies it to the unit, and reports the outcome through
 * ShowTempUpgradeResultNotification. On success with a battle-long or permanent lifetime, the same
 * state is added to the spawner card's modifiers, and permanent gains feed run statistics. The
 * lifetime is read in Setup and kept in a field, so Setup has to run before ApplyEffect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using TMPro;
using UnityEngine;

[SearchWindowPath("Card Upgrade")]
public class CardEffectAddCardUpgradeToUnits : CardEffectBase
{
    /// <summary>
    /// Localization keys for the room-full failure popup: the first is a format that takes the
    /// parent equipment title, and the second is appended after a single space.
    /// </summary>
    private const string _upgradeNotificationKey = "ApplyUpgradeFailedNotif";
    private const string _upgradeNotificationFailedRoomFullKey = "ApplyUpgradeFailedReason_RoomFull";

    /// <summary>
    /// Set from AdditionalParamInt1 in Setup. Only TemporaryUntilEndOfBattle and Permanent cause
    /// the upgrade to be recorded on the spawner card; any other value leaves the card untouched.
    /// </summary>
    protected UnitUpgradeLifetime upgradeLifetime;

    /// <summary>
    /// Labels the inspector fields this effect reads: the upgrade data and the lifetime, which is
    /// stored as an int but shown as the UnitUpgradeLifetime enum.
    /// </summary>
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardUpgradeData), new PropDescription("Card Upgrade", onlyShowIfNotNull: false) },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.AdditionalParamInt1), new PropDescription("Upgrade Lifetime", CardUpgradeHelper.UpgradeLifetimeEditorTooltip, typeof(UnitUpgradeLifetime)) }
        };
    }

    public override void Setup(CardEffectState cardEffectState)
    {
        // Casts the raw int straight to the enum, so an int outside the defined values is stored
        // as is and matches neither of the card-recording branches in ApplyEffect.
        upgradeLifetime = (UnitUpgradeLifetime)cardEffectState.GetAdditionalParamInt1();
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        // The effect counts as applicable whenever at least one target is supplied; neither the
        // upgrade data nor the lifetime is checked here.
        return cardEffectParams.targets.Count > 0;
    }

    /// <summary>
    /// Yields to each unit's upgrade coroutine in turn, so targets are upgraded one after another
    /// rather than together.
    /// </summary>
    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        // Preview mode is checked several times below: notifications, spawner card changes and the
        // pyre refresh are suppressed while previewing, but the unit itself is still upgraded.
        SaveManager saveManager = coreGameManagers.GetSaveManager();

        CardManager cardManager = coreGameManagers.GetCardManager();
        PlayerManager playerManager = coreGameManagers.GetPlayerManager();

        // The pooled list is scoped to this using block, which disposes the handle once every
        // target has been processed.
        using (LansaLix.GenericPools.GetList<CharacterState>(out List<CharacterState> upgradeTargets))
        {
            // Subclasses override this step to filter the targets; the base version copies
            // cardEffectParams.targets as they are.
            CollectTargetsForUpgrade(cardEffectState, cardEffectParams, upgradeTargets, coreGameManagers);

            foreach (CharacterState target in upgradeTargets)
            {
                // A clone is skipped only when the upgrade data exists and asks to be excluded
                // from clones; with null upgrade data, a clone is upgraded like any other unit.
                if (target.GetIsClone())
                {
                    CardUpgradeData upgradeData = cardEffectState.GetParamCardUpgradeData();
                    if (upgradeData != null && upgradeData.GetExcludeFromClones())
                        continue;
                }

                // A fresh state is built for every target, and this same object is passed both to
                // the unit and, later, to its spawner card's modifiers.
                CardUpgradeState upgradeState = new CardUpgradeState();
                upgradeState.Setup(cardEffectState.GetParamCardUpgradeData(), false, cardEffectParams.isFromHiddenTrigger);

                if (cardEffectParams.playedCard != null)
                {
                    // Each trait of the played card is handed the upgrade state before
                    // ApplyCardUpgrade runs; no traits are consulted when the effect did not come
                    // from a played card.
                    foreach (CardTraitState traitState in cardEffectParams.playedCard.GetTraitStates())
                    {
                        traitState.OnApplyingCardUpgradeToUnit(cardEffectParams.playedCard, target, cardEffectParams.sourceCharacterTriggerState, upgradeState, coreGameManagers);
                    }
                }

                // Starts as true and is changed only inside the result callback, which sets it
                // from whether the result was Success.
                bool applicationSuccess = true;
                // The callback both shows the outcome popup outside preview mode and records
                // success; the code after this yield reads applicationSuccess, so it relies on the
                // callback having run by the time the coroutine resumes.
                yield return target.ApplyCardUpgrade(upgradeState, false, upgradeState.GetCardUpgradeDataId(), true, false, null, delegate (CharacterState.UpgradeApplicationResult applicationResult)
                {
                    if (!saveManager.PreviewMode)
                    {
                        ShowTempUpgradeResultNotification(cardEffectState, coreGameManagers, sysManagers, applicationResult, upgradeState, target);
                    }

                    applicationSuccess = applicationResult == CharacterState.UpgradeApplicationResult.Success;
                });

                if (applicationSuccess)
                {
                    // For battle-long and permanent lifetimes, the upgrade is also recorded on the
                    // card that spawned the unit.
                    if (upgradeLifetime == UnitUpgradeLifetime.TemporaryUntilEndOfBattle || upgradeLifetime == UnitUpgradeLifetime.Permanent)
                    {
                        CardState spawnerCard = target.GetSpawnerCard();
                        if (spawnerCard != null && !saveManager.PreviewMode)
                        {
                            // The card is changed only if the unit is the character that card
                            // spawns, or if the card has no spawn character at all. For example, a
                            // unit whose spawner card names a different spawn character leaves
                            // that card untouched.
                            bool shouldApply = target.GetSourceCharacterData() == spawnerCard.GetSpawnCharacterData()
                                || spawnerCard.GetSpawnCharacterData() == null;
                            // This continue jumps straight to the next target, so the pyre heart
                            // refresh below is skipped for this one as well.
                            if (!shouldApply)
                                continue;

                            CardAnimator.CardUpgradeAnimationInfo cardUpgradeAnimationInfo = new CardAnimator.CardUpgradeAnimationInfo(
                                spawnerCard, upgradeState,
                                CardPile.None, CardPile.DeckPileTop, 1, 1);
                            CardAnimator.DoAddRecentCardUpgrade.Dispatch(cardUpgradeAnimationInfo);

                            // Permanent upgrades go into the card's lasting modifiers, and
                            // battle-long ones go into its temporary modifiers.
                            CardStateModifiers modifiers = upgradeLifetime == UnitUpgradeLifetime.Permanent
                                 ? spawnerCard.GetCardStateModifiers()
                                 : spawnerCard.GetTemporaryCardStateModifiers();
                            modifiers.AddUpgrade(upgradeState);

                            // Body text and the hand view are refreshed after the modifier change
                            // so the card shows the new upgrade.
                            spawnerCard.UpdateCardBodyText();
                            cardManager.RefreshCardInHand(spawnerCard, true);

                            ShowPyreNotification(cardEffectState, saveManager, sysManagers.GetPopupNotificationManager(), target.GetCharacterUI());

                            // Run statistics are tracked only for permanent upgrades; temporary
                            // ones leave them unchanged.
                            if (upgradeLifetime == UnitUpgradeLifetime.Permanent)
                            {
                                TrackPermanentRunStatGains(spawnerCard, upgradeState, saveManager, coreGameManagers);
                            }
                        }
                    }

                    // The pyre attack display refreshes whenever the pyre heart itself was
                    // targeted.
                    if (!saveManager.PreviewMode && target.IsPyreHeart())
                    {
                        // Listeners receive the displayed attack and number of attacks, read after
                        // the upgrade has been applied.
                        saveManager.pyreAttackChangedSignal.Dispatch(saveManager.GetDisplayedPyreAttack(), saveManager.GetDisplayedPyreNumAttacks());
                    }
                }
            }
        }
    }

    /// <summary>
    /// Delegates to the static overload so the same status list can also be built from effect data
    /// alone.
    /// </summary>
    public override void GetTooltipsStatusList(CardEffectState cardEffectState, ref List<string> outStatusIdList)
    {
        GetTooltipsStatusList(cardEffectState.GetSourceCardEffectData(), ref outStatusIdList);
    }

    public override void CreateAdditionalTooltips(CardEffectState cardEffectState, TooltipContainer tooltipContainer, SaveManager saveManager)
    {
        // A throwaway state built from the upgrade data alone, used only to describe the upgrade
        // in tooltips; CardState.None is passed because no concrete card is involved.
        CardUpgradeState cardUpgradeState = new CardUpgradeState();
        cardUpgradeState.Setup(cardEffectState.GetParamCardUpgradeData());
        tooltipContainer.AddTooltipsCardUpgrade(CardState.None, cardUpgradeState, saveManager);
        tooltipContainer.AddTooltipsUpgradedCardTraits(cardUpgradeState);
    }

    /// <summary>
    /// Adds the status id of every status effect the upgrade grants, in order, without removing
    /// duplicates already in the list.
    /// </summary>
    public static void GetTooltipsStatusList(CardEffectData cardEffectData, ref List<string> outStatusIdList)
    {
        CardUpgradeData cardUpgradeData = cardEffectData.GetParamCardUpgradeData();
        foreach (StatusEffectStackData upgradeData in cardUpgradeData.GetStatusEffectUpgrades())
        {
            outStatusIdList.Add(upgradeData.statusId);
        }
    }

    /// <summary>
    /// Builds one popup from the non-zero attack, HP and size changes, in that order, and joins
    /// them with a localized format chosen by how many are present. For example, attack +2, HP 0
    /// and size +1 give two parts joined by TextFormat_SpacedItems as attack then size; with all
    /// three at zero, the text stays empty.
    /// </summary>
    public static void ShowNotificationForUpgrade(CardUpgradeState upgradeState, CharacterState target, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        int attackDamage = upgradeState.GetAttackDamage();
        int hp = upgradeState.GetAdditionalHP();
        int size = upgradeState.GetAdditionalSize();

        string attackNotification = attackDamage != 0 ? GetAttackNotificationText(upgradeState) : string.Empty;
        string hpNotification = hp != 0 ? GetHPNotificationText(upgradeState) : string.Empty;
        string sizeNotification = size != 0 ? GetSizeNotificationText(upgradeState) : string.Empty;

        string[] notifications = new string[]{ attackNotification, hpNotification, sizeNotification };
        // Counts the parts that are neither null nor empty, so a helper that returns empty text
        // for a non-zero value is treated as absent.
        int nonNullCount = notifications.Count(n => !string.IsNullOrEmpty(n));
        string notificationText = string.Empty;
        if (nonNullCount == 3)
        {
            notificationText = string.Format(LocalizationExtensions.Localize("TextFormat_SpacedItems3"), notifications[0], notifications[1], notifications[2]);
        }
        else if (nonNullCount == 2)
        {
            List<string> notEmpty = notifications.Where(n => !string.IsNullOrEmpty(n)).ToList();
            notificationText = string.Format(LocalizationExtensions.Localize("TextFormat_SpacedItems"), notEmpty[0], notEmpty[1]);
        }
        else if (nonNullCount == 1)
        {
            List<string> notEmpty = notifications.Where(n => !string.IsNullOrEmpty(n)).ToList();
            notificationText = notEmpty[0];
        }

        SaveManager saveManager = coreGameManagers.GetSaveManager();
        if (notificationText != null)
        {
            NotifyHealthEffectTriggered(saveManager, sysManagers.GetPopupNotificationManager(), notificationText, target.GetCharacterUI());
        }
    }

    private void TrackPermanentRunStatGains(CardState spawnerCard, CardUpgradeState upgradeState, SaveManager saveManager, ICoreGameManagers coreGameManagers)
    {
        // Attributes the gain to a run stat by matching the spawner card id against a fixed
        // sequence of cards from the run stats data. The first match wins, and the Martyrs Signet
        // check on the upgrade id is reached only when no card matched.
        RunStatsData runStatsData = coreGameManagers.GetAllGameData().GetRunStatsData();
        if (spawnerCard.GetCardDataID() == runStatsData.GetBountyStalkerCard().GetID())
        {
            saveManager.IncrementRunStat(RunStat.StatType.BountyStalkerAttackGain, upgradeState.GetAttackDamage());
        }
        else if (spawnerCard.GetCardDataID() == runStatsData.GetOvergorgerCard().GetID())
        {
            saveManager.IncrementRunStat(RunStat.StatType.OvergorgerAttackGain, upgradeState.GetAttackDamage());
        }
        else if (spawnerCard.GetCardDataID() == runStatsData.GetPincushionCard().GetID())
        {
            saveManager.IncrementRunStat(RunStat.StatType.PincushionAttackGain, upgradeState.GetAttackDamage());
            saveManager.IncrementRunStat(RunStat.StatType.PincushionHealthGain, upgradeState.GetAdditionalHP());
        }
        else if (spawnerCard.GetCardDataID() == runStatsData.GetReformingOozeCard().GetID())
        {
            saveManager.IncrementRunStat(RunStat.StatType.ReformingOozeAttackGain, upgradeState.GetAttackDamage());
        }
        else if (spawnerCard.GetCardDataID() == runStatsData.GetSteelsingerCard().GetID())
        {
            saveManager.IncrementRunStat(RunStat.StatType.SteelsingerAttackGain, upgradeState.GetAttackDamage());
        }
        else if (spawnerCard.GetCardDataID() == runStatsData.GetFelChampionCard().GetID())
        {
            // Only the first valor entry is counted; the method returns as soon as it finds one.
            foreach (StatusEffectStackData upgradeData in upgradeState.GetStatusEffectUpgrades())
            {
                if (upgradeData.statusId == "valor")
                {
                    saveManager.IncrementRunStat(RunStat.StatType.FelValorGain, upgradeData.count);
                    return;
                }
            }
        }
        else if (spawnerCard.GetCardDataID() == runStatsData.GetTalosChampionCard().GetID())
        {
            // Talos gains count only when this upgrade is one of the listed equipment upgrades;
            // any other upgrade on that card records nothing.
            foreach (CardUpgradeData upgradeData in runStatsData.GetTalosEquipmentPermanentUpgrades())
            {
                if (upgradeData.GetID() == upgradeState.GetCardUpgradeDataId())
                {
                    saveManager.IncrementRunStat(RunStat.StatType.TalosAttackGain, upgradeState.GetAttackDamage());
                    saveManager.IncrementRunStat(RunStat.StatType.TalosHealthGain, upgradeState.GetAdditionalHP());
                    return;
                }
            }
        }
        else if (spawnerCard.GetCardDataID() == runStatsData.GetArduhnChampionCard().GetID())
        {
            foreach (StatusEffectStackData upgradeData in upgradeState.GetStatusEffectUpgrades())
            {
                if (upgradeData.statusId == "conduit")
                {
                    saveManager.IncrementRunStat(RunStat.StatType.ArduhnConduitGain, upgradeData.count);
                    return;
                }
            }
        }
        else if (spawnerCard.GetCardDataID() == runStatsData.GetLittleFadeChampionCard().GetID())
        {
            foreach (CardUpgradeData upgradeData in runStatsData.GetLittleFadeAttackPermanentUpgrades())
            {
                if (upgradeData.GetID() == upgradeState.GetCardUpgradeDataId())
                {
                    // Attack is recorded first; spikes are added only if the upgrade carries them,
                    // and the method returns either way.
                    saveManager.IncrementRunStat(RunStat.StatType.LittleFadeAttackGain, upgradeState.GetAttackDamage());

                    foreach (StatusEffectStackData statusEffect in upgradeState.GetStatusEffectUpgrades())
                    {
                        if (statusEffect.statusId == "spikes")
                        {
                            saveManager.IncrementRunStat(RunStat.StatType.LittleFadeSpikesGain, statusEffect.count);
                            return;
                        }
                    }

                    return;
                }
            }
        }
        else if (spawnerCard.GetCardDataID() == runStatsData.GetFenixChampionCard().GetID())
        {
            foreach (CardUpgradeData upgradeData in runStatsData.GetFenixAttackPermanentUpgrades())
            {
                if (upgradeData.GetID() == upgradeState.GetCardUpgradeDataId())
                {
                    saveManager.IncrementRunStat(RunStat.StatType.FenixAttackGain, upgradeState.GetAttackDamage());
                    return;
                }
            }
        }
        else if (spawnerCard.GetCardDataID() == runStatsData.GetBoleteChampionCard().GetID())
        {
            foreach (CardUpgradeData upgradeData in runStatsData.GetBoleteAttackHealthPermanentUpgrades())
            {
                if (upgradeData.GetID() == upgradeState.GetCardUpgradeDataId())
                {
                    saveManager.IncrementRunStat(RunStat.StatType.BoleteAttackGain, upgradeState.GetAttackDamage());
                    saveManager.IncrementRunStat(RunStat.StatType.BoleteHealthGain, upgradeState.GetAdditionalHP());
                    return;
                }
            }
        }
        else if (upgradeState.GetCardUpgradeDataId() == runStatsData.GetMartyrsSignetUpgrade().GetID())
        {
            coreGameManagers.GetSaveManager().IncrementRunStat(RunStat.StatType.MartyrsSignetHealthGain, upgradeState.GetAdditionalHP());
        }
    }

    /// <summary>
    /// Fills the caller's list with the targets to upgrade; the list is cleared first so that only
    /// this call's entries remain.
    /// </summary>
    protected virtual void CollectTargetsForUpgrade(CardEffectState cardEffectState, CardEffectParams cardEffectParams, List<CharacterState> upgradeTargets, ICoreGameManagers coreGameManagers)
    {
        upgradeTargets.Clear();
        if (cardEffectParams.targets.Count > 0)
        {
            upgradeTargets.AddRange(cardEffectParams.targets);
        }
    }

    /// <summary>
    /// Shows the room-full failure message for that result; every other result, including Success,
    /// falls through to the regular stat-change popup.
    /// </summary>
    protected static void ShowTempUpgradeResultNotification(CardEffectState cardEffectState, ICoreGameManagers coreGameManagers,
                                                            ISystemManagers sysManagers, CharacterState.UpgradeApplicationResult applicationResult,
                                                            CardUpgradeState upgradeState, CharacterState target)
    {
        switch (applicationResult)
        {
            case CharacterState.UpgradeApplicationResult.Failed_RoomFull:
            {
                // Uses the parent equipment's title in the message, or an empty string when the
                // effect has no parent equipment.
                string equipmentName = cardEffectState.GetParentEquipment()?.GetTitle() ?? string.Empty;
                string notificationText = string.Format(LocalizationExtensions.Localize(_upgradeNotificationKey), equipmentName)
                                          + " " + LocalizationExtensions.Localize(_upgradeNotificationFailedRoomFullKey);

                PopupNotificationUI.NotificationData data = new PopupNotificationUI.NotificationData
                {
                    text = notificationText,
                    colorType = ColorDisplayData.ColorType.Negative,
                    source = PopupNotificationUI.Source.General,
                    forceUseCountLabel = false
                };

                PopupNotificationManager popupManager = sysManagers.GetPopupNotificationManager();
                // The popup is skipped when no notification manager is available.
                if (popupManager != null)
                {
                    popupManager.ShowNotification(data, target.GetCharacterUI());
                }
            }
            break;

            case CharacterState.UpgradeApplicationResult.Success:
            default:
            {
                ShowNotificationForUpgrade(upgradeState, target, coreGameManagers, sysManagers);
            }
            break;
        }
    }

    private static string GetAttackNotificationText(CardUpgradeState upgradeState)
    {
        return CardEffectBuffDamage.GetNotificationText(upgradeState.GetAttackDamage());
    }

    /// <summary>
    /// Negative HP uses the debuff text with the magnitude: -3 becomes the max health debuff text
    /// for 3, while 0 or more uses the buff text.
    /// </summary>
    private static string GetHPNotificationText(CardUpgradeState upgradeState)
    {
        int hp = upgradeState.GetAdditionalHP();
        if (hp >= 0)
        {
            return CardEffectBuffMaxHealth.GetNotificationText(hp);
        }
        return CardEffectDebuffMaxHealth.GetNotificationText(Mathf.Abs(hp));
    }

    private static string GetSizeNotificationText(CardUpgradeState upgradeState)
    {
        // The size is first formatted with TextFormat_Add, and that result is then placed into the
        // SizeNotificationText message.
        return string.Format(LocalizationExtensions.Localize("SizeNotificationText"), string.Format(LocalizationExtensions.Localize("TextFormat_Add"), upgradeState.GetAdditionalSize()));
    }
}
