/*
 * Builds the list of tooltips shown beside a card. SetSelectedCard disables the current tooltips,
 * then walks the card's cost type, traits, effects, spawned character, attachments, triggers and
 * upgrades, and adds tooltips for what it finds. It then re-enables them, which also resets the
 * scroll position and reruns layout. Each Add helper reads the card state or its permanent and
 * temporary modifiers and hands ids and content to the base container's InstantiateTooltip family.
 * Ability cards are expanded by feeding the ability's own card state back into
 * AddTooltipsForCardState. Scrolling and side placement move the primary and secondary containers
 * together, relative to a home position cached in Awake.
 */
using System.Collections.Generic;
using UnityEngine;
using LansaLix;
using System;
using System.Text;
using LansaLix.Logging;

public sealed class CardTooltipContainer : TooltipContainer {

    public enum LoreTooltipSetting
    {
        Preferences,
        Never,
        Always
    }

	/// <summary>
	/// Anchor whose horizontal anchorMin and anchorMax SetSide moves to 0 or 1; when it is
	/// unassigned, SetSide leaves anchoring alone.
	/// </summary>
	[SerializeField] private RectTransform tooltipsAnchor = null;
    /// <summary>
    /// Read only by AddCardLoreTooltips, which shows lore only while this card UI is not in the
    /// Hand state, so it must be assigned before lore is requested.
    /// </summary>
    [SerializeField, IgnoreForUnitTest] private CardUI parentCardUI = null;
    /// <summary>
    /// When set, GetTooltipScale returns Default whatever the base container would choose.
    /// </summary>
    [SerializeField] bool forceDefaultTooltipScale = default;
    /// <summary>
    /// Home position for both containers. It is captured from the primary container in Awake, set
    /// to zero by SetSide, and reapplied by every UpdateLayoutAndPosition, which discards any
    /// scroll offset.
    /// </summary>
    private Vector3 _cachedContainerInitialPosition = Vector3.zero;

    protected override bool containerSuppressAutomaticRelayout => true;

    /// <summary>
    /// Only Always has an effect in this class: AddTooltipsForCardState then appends lore tooltips
    /// after all the others, while Preferences and Never add none here.
    /// </summary>
    public LoreTooltipSetting includeLoreTooltips { get; set; }

    /// <summary>
    /// Maps a room modifier class name to a status effect id, and AddRoomModifierDataTooltips adds
    /// that status effect's tooltip. For example, RoomStateSpikesDamageModifier yields a tooltip
    /// for "spikes".
    /// </summary>
    public static readonly Dictionary<string, string> RoomModsWithStatusEffectTooltip = new Dictionary<string, string>() {
        ["RoomStateRegenModifier"] = "regen",
        ["RoomStateSpikesDamageModifier"] = "spikes",
        ["RoomStateBuffModifier"] = "buff"
    };

    private static readonly List<string> GlobalRoomMods = new List<string>(){
        "RoomStateHandSizeModifier",
        "RoomStateEnergyModifier"
    };

    /// <summary>
    /// Per-title counter used to build distinct upgrade tooltip ids such as Title_1 and Title_2.
    /// Being static, it is shared by every container and carries across rebuilds.
    /// </summary>
    private static Dictionary<string, int> upgradeTooltipCount = new Dictionary<string, int>();
    private static StringBuilder stringBuilder = new StringBuilder();

    protected override void Awake() {
        base.Awake();

        // Remembers the position before any scrolling so UpdateLayoutAndPosition can return to it.
        this._cachedContainerInitialPosition = this.tooltipsContainerRectTransform.localPosition;
    }

    public override void EnableTooltips() {
        base.EnableTooltips();
        // set scroll position after enabling tooltips because the rect heights are corrupted while disabled
        UpdateLayoutAndPosition();
    }

    /// <summary>
    /// Moves both containers to the same vertical offset. The secondary container also takes the
    /// primary's x and z, so the two stay aligned. The next UpdateLayoutAndPosition overwrites this
    /// offset.
    /// </summary>
    public void SetScrollPosition(float position) {
        Vector3 pos = tooltipsContainerRectTransform.localPosition;
        pos.y = position;
        tooltipsContainerRectTransform.localPosition = pos;
        secondaryTooltipsContainerRectTransform.localPosition = pos;
    }

    public float GetScrollPosition() {
        return tooltipsContainerRectTransform.localPosition.y;
    }

    /// <summary>
    /// Height after scaling; for example, a rect 400 units tall with a y scale of 0.5 gives 200.
    /// </summary>
    public float GetScrollHeight() {
        return tooltipsContainerRectTransform.rect.height * tooltipsContainerRectTransform.localScale.y;
    }

    protected override void UpdateLayoutAndPosition() {
        // Both containers snap back to the cached home before the base lays them out, so layout
        // starts from an unscrolled position.
        tooltipsContainerRectTransform.localPosition = _cachedContainerInitialPosition;
        secondaryTooltipsContainerRectTransform.localPosition = _cachedContainerInitialPosition;
        base.UpdateLayoutAndPosition();
    }

    /// <summary>
    /// A null card state logs an error and leaves the current tooltips untouched; otherwise the
    /// whole tooltip set is rebuilt. A null saveManager means upgrade tooltips built from it never
    /// get secondary placement.
    /// </summary>
    public void SetSelectedCard(CardState cardState, SaveManager saveManager = null) {
        if (cardState == null) {
            Log.Error(LogGroups.UI, "Card tooltips must be set up by a card state.");
            return;
        }

        UpdateTooltipsUI(cardState, saveManager);
    }

    public void SetSide(TooltipSide side) {
        // Left gives 0 and any other side gives 1. The anchors' x goes to that value and the
        // pivot's x to its complement. For Left the anchor is at x 0 and the pivot at x 1, so the
        // container's right edge sits on the anchor and tooltips extend leftwards; Right is the
        // mirror image.
        var xOffset = side == TooltipSide.Left ? 0 : 1;

        if (tooltipsAnchor) {
            tooltipsAnchor.anchorMin = new Vector2(xOffset, tooltipsAnchor.anchorMin.y);
            tooltipsAnchor.anchorMax = new Vector2(xOffset, tooltipsAnchor.anchorMax.y);
        }

        if (tooltipsContainerRectTransform) {
            tooltipsContainerRectTransform.pivot = new Vector2(1.0f - xOffset, tooltipsContainerRectTransform.pivot.y);
            secondaryTooltipsContainerRectTransform.pivot = new Vector2(1.0f - xOffset, secondaryTooltipsContainerRectTransform.pivot.y);
            // A zero home means the next layout puts the pivot exactly on the anchor.
            _cachedContainerInitialPosition = Vector3.zero;
        }
    }

    protected override PreferencesManager.UIScaleMode GetTooltipScale() {
        if (forceDefaultTooltipScale) {
            return PreferencesManager.UIScaleMode.Default;
        }
        else {
            return base.GetTooltipScale();
        }
    }

    private void UpdateTooltipsUI(CardState cardState, SaveManager saveManager) {
        // Disabling before adding and enabling afterwards brackets the rebuild; EnableTooltips
        // then reruns layout from the home position.
        DisableTooltips();

        if (cardState != null) {
            AddTooltipsForCardState(cardState, saveManager);
        }

        EnableTooltips();
    }

    /// <summary>
    /// These calls run in a fixed sequence, so tooltips are instantiated in this order: cost type,
    /// traits, upgrade-added traits, effects, spawned character, attachments, triggers, permanent
    /// then temporary upgrades, stat and merge tooltips, and lore last. AddAbilityCardTooltip also
    /// re-enters this method for ability cards.
    /// </summary>
    private void AddTooltipsForCardState(CardState cardState, SaveManager saveManager) {
        AddTooltipsCostType(cardState);
        AddTooltipsCardTraits(cardState);
        AddTooltipsUpgradedCardTraits(cardState, cardState.GetTemporaryCardStateModifiers());
        AddTooltipsCardEffects(cardState, saveManager);
        AddTooltipsCharacter(cardState, cardState.GetCardStateModifiers(), cardState.GetTemporaryCardStateModifiers(), saveManager);
        AddTooltipsCardUpgradeAttachment(cardState, saveManager);
        AddTooltipsCardTriggers(cardState);
        AddTooltipsCardUpgrades(cardState, cardState.GetCardStateModifiers(), saveManager);
        AddTooltipsCardUpgrades(cardState, cardState.GetTemporaryCardStateModifiers(), saveManager); // temporary card modifications are only examined for card upgrades -- they do not have their effects shown here which is typically the source of permanent tooltips already here
        AddTooltips(cardState.GetCardStateModifiers().GetAdditionalStatTooltips());
        AddTooltips(cardState.GetCardStateModifiers().GetMergeCardTooltips(saveManager));
        AddTooltips(cardState.GetTemporaryCardStateModifiers().GetAdditionalStatTooltips());

        if (includeLoreTooltips == LoreTooltipSetting.Always) {
            AddCardLoreTooltips(cardState);
        }
    }

    /// <summary>
    /// Each pair becomes one Default tooltip that uses the key as both id and title and the value
    /// as body; a null result from InstantiateTooltip is skipped.
    /// </summary>
    private void AddTooltips(List<KeyValuePair<string, string>> tooltipContent) {
        foreach (var kv in tooltipContent) {
            var tooltipUI = InstantiateTooltip(kv.Key, TooltipDesigner.TooltipDesignType.Default);
            tooltipUI?.Set(kv.Key, kv.Value);
        }
    }

    /// <summary>
    /// Null modifiers add nothing; otherwise each upgrade goes through AddTooltipsCardUpgrade in
    /// list order.
    /// </summary>
    private void AddTooltipsCardUpgrades(CardState cardState, CardStateModifiers cardStateModifiers, SaveManager saveManager) {
        if (cardStateModifiers != null) { 
            List<CardUpgradeState> cardUpgradeStates = cardStateModifiers.GetCardUpgrades();

            for (int i = 0; i < cardUpgradeStates.Count; i++) {
                CardUpgradeState cardUpgradeState = cardUpgradeStates[i];
                AddTooltipsCardUpgrade(cardState, cardUpgradeState, saveManager);
            }
        }
    }

    /// <summary>
    /// Severed grafts show nothing. Equipment grafted through the card's modifiers takes
    /// precedence. Otherwise, unless the card is purified, the character's own grafted equipment is
    /// resolved through the ability card state cache, which needs the container's _saveManager. If
    /// no equipment is found, nothing is added.
    /// </summary>
    private void AddTooltipsGraft(CardState cardState, CharacterData characterData) {
        if (cardState.IsGraftSevered()) {
            return;
        }
        CardState graftedEquipment = null;
        CardState temporaryEquipment = cardState.GetCardStateModifiers().GraftedEquipmentCardState;
        if (temporaryEquipment != null) {
            graftedEquipment = temporaryEquipment;
        }
        else if(!cardState.IsPurified) { 
            CardData equipmentData = characterData.GetGraftedEquipment();
            if ((equipmentData is not null) && (_saveManager != null)) {
                graftedEquipment = UnitOrRoomAbilityCardStateCache.Instance.Get(equipmentData, _saveManager.RelicManager, _saveManager);
            }
        }
        
        if (graftedEquipment != null) {
            var tooltipStatusEffectUI = InstantiateTooltipStatusEffect("unit_grafted_equipment", StatusEffectManager.Instance);
            // The identity lambda keeps the status effect body unchanged.
            tooltipStatusEffectUI?.InitStatusEffect("unit_grafted_equipment", StatusEffectManager.Instance, (body) => body);

            var tooltipUI = InstantiateTooltipEquipment(graftedEquipment);
            // The description is built from both the equipment and the card that carries it.
            string description = TooltipUI.GetGraftedEquipmentDescription(graftedEquipment, cardState);
            tooltipUI?.Set(graftedEquipment.GetTitle(),description);

            // The equipment's own attachments and abilities are listed after the equipment
            // tooltip.
            if (_saveManager != null) {
                AddTooltipsCardUpgradeAttachment(graftedEquipment, _saveManager);
            }
        }
    }

    /// <summary>
    /// Builds every tooltip a single upgrade implies: its own icon tooltip, status effects, card
    /// and character triggers, room modifiers and a unit ability. It runs for the card's stored
    /// upgrades and also for temporary upgrade states built from attach effects.
    /// </summary>
    public override void AddTooltipsCardUpgrade(CardState cardState, CardUpgradeState upgradeState, SaveManager saveManager) {
        // Equipment and train room attachment cards get no upgrade icon tooltip, but the rest of
        // the method still runs for them.
        if ((upgradeState.ShouldShowIcon()) && (cardState.GetCardType() != CardType.Equipment) && (cardState.GetCardType() != CardType.TrainRoomAttachment)) {
            // The suffix counts repeats of the same title: the first upgrade titled X gets id X_1,
            // the next X_2, and so on. Because the counter is static, later rebuilds continue from
            // the last value.
            int i = 1;
            if (upgradeTooltipCount.TryGetValue(upgradeState.GetUpgradeTitle(), out int count)) {
                i = count + 1;
            }
            upgradeTooltipCount[upgradeState.GetUpgradeTitle()] = i;
            // Stays false without a save manager, or when no upgrade data matches the id.
            var allowSecondaryTooltipPlacement = false;
            if (saveManager != null) {
                string cardUpgradeDataId = upgradeState.GetCardUpgradeDataId();
                CardUpgradeData cardUpgradeData = saveManager.GetAllGameData().FindCardUpgradeData(cardUpgradeDataId);
                if (cardUpgradeData != null) {
                    allowSecondaryTooltipPlacement = cardUpgradeData.GetAllowSecondaryTooltipPlacement();
                }
            }
            var upgradedTooltipUI = InstantiateTooltip(string.Format("{0}_{1}", upgradeState.GetUpgradeTitle(), i), TooltipDesigner.TooltipDesignType.Default, false, allowSecondaryTooltipPlacement);
            if (upgradedTooltipUI != null) {
                upgradedTooltipUI.InitCardUpgrade(upgradeState, cardState, saveManager);
            }
        }

        foreach(StatusEffectStackData statusEffectUpgrade in upgradeState.GetStatusEffectUpgrades()) { 
            var tooltipStatusEffectUI = InstantiateTooltipStatusEffect(statusEffectUpgrade.statusId, StatusEffectManager.Instance);
            tooltipStatusEffectUI?.InitStatusEffect(statusEffectUpgrade.statusId, StatusEffectManager.Instance);
        }

        foreach (CardTriggerEffectData cardTriggerUpgrade in upgradeState.GetCardTriggerUpgrades()) {
            // A trigger value of 0 has its effects listed directly. Any other trigger gets a
            // temporary trigger state so its trigger tooltip can be shown.
            if (cardTriggerUpgrade.GetTrigger() == 0) {
                foreach(CardEffectData cardEffect in cardTriggerUpgrade.GetCardEffects()) {
                    AddTooltipsCardEffect(this, cardEffect, saveManager);
                }
            } else {
                var triggerEffectParam = new CardTriggerEffectState();
                triggerEffectParam.Setup(cardTriggerUpgrade, null, saveManager);
                AddTooltipsCardTrigger(triggerEffectParam);
            }
        }

        foreach (CharacterTriggerData triggerUpgrade in upgradeState.GetTriggerUpgrades()) {
            // Special ability triggers and triggers flagged to hide visuals are skipped together
            // with their effects.
            if (!CharacterTriggerData.IsSpecialAbilityTrigger(triggerUpgrade.GetTrigger()) && !triggerUpgrade.GetHideVisualAndIgnoreSilence()) {
                var characterTriggerUI = InstantiateTooltipTrigger(triggerUpgrade, StatusEffectManager.Instance);
                characterTriggerUI?.InitCharacterTriggerOnCard(triggerUpgrade, StatusEffectManager.Instance);
                foreach (CardEffectData triggerEffectParam in triggerUpgrade.GetEffects()) {
                    AddTooltipsCardEffect(this, triggerEffectParam, saveManager);
                }
            }
        }
        AddRoomModifierDataTooltips(upgradeState.GetRoomModifierUpgrades());

        // For a spawner card that has spawn data, the spawned character's initial unit ability is
        // shown and the upgrade's own ability card is not listed.
        CardData abilityCardData = upgradeState.GetUnitAbilityUpgrade();
        if (abilityCardData is not null) {
            if (cardState.IsSpawnerCard()) {
                CharacterData spawnData = cardState.GetSpawnCharacterData();
                if (spawnData is not null) {
                    bool initialIsAbilityAndActive;
                    CardData initialAbility = CharacterState.GetInitialUnitAbility(spawnData, cardState, out initialIsAbilityAndActive);
                    AddAbilityCardTooltip(initialAbility);
                    return;
                }
            }
            AddAbilityCardTooltip(abilityCardData);
        }
    }

    private void AddTooltipsCostType(CardState cardState) {
        if (cardState.IsConsumeRemainingEnergyCostType()) {
            // The tooltip id is the enum member's name, and the title and text come from the two
            // localization keys.
            var tooltipUI = InstantiateTooltip(CardData.CostType.ConsumeRemainingEnergy.ToString(), TooltipDesigner.TooltipDesignType.Keyword);
            tooltipUI?.InitCardExplicitTooltip("ConsumeRemainingEnergy_TooltipTitle", "ConsumeRemainingEnergy_TooltipText");
        }
    }
    
    /// <summary>
    /// True when a team is given and the mode is None or RandomInRoom; for example,
    /// TargetMode.RandomInRoom with any team other than Team.Type.None.
    /// </summary>
    private static bool IsRoomTarget(TargetMode targetMode, Team.Type targetTeam) {
        return ((targetTeam != Team.Type.None) && ((targetMode == TargetMode.None) || (targetMode == TargetMode.RandomInRoom)));
    }

    private void AddTooltipsCardTraits(CardState cardState) {
        // Without the game managers, no trait tooltips are added at all.
        if (AllGameManagers.Instance == null) {
            return;
        }
        StatusEffectManager statusEffectManager = AllGameManagers.Instance.GetStatusEffectManager();

        foreach (CardTraitState cardTraitState in cardState.GetTraitStates()) {
            // give it to anything that has a tooltip id
            if (TraitSupportedInTooltips(cardTraitState.GetType().Name) && !string.IsNullOrEmpty(cardTraitState.GetCardTooltipId()) && !cardTraitState.GetTooltipSuppressed()) {
                TooltipDesigner.TooltipDesignType tooltipDesignType = statusEffectManager.GetTooltipDesignType(cardTraitState);
                var tooltipUI = InstantiateTooltip(cardTraitState.GetCardTooltipId(), tooltipDesignType);
                tooltipUI?.InitCardTrait(cardTraitState);
                // The trait can add further tooltips to this container itself.
                cardTraitState.CreateAdditionalTooltips(this);
            }

            // handle the param effects
            if(cardTraitState.GetParamStatusEffects() != null && !cardTraitState.GetStatusEffectTooltipsSuppressed()) {
                // Status effects listed in the trait's parameters get tooltips even when the
                // trait's own tooltip was skipped.
                foreach(var statusEffectData in cardTraitState.GetParamStatusEffects()) {
                    var tooltipStatusEffectUI = InstantiateTooltipStatusEffect(statusEffectData.statusId, StatusEffectManager.Instance);
                    tooltipStatusEffectUI?.InitStatusEffect(statusEffectData.statusId, StatusEffectManager.Instance);
                }
            }
        }
    }

    /// <summary>
    /// Covers traits that upgrades add. For each such trait the card lacks, a throwaway trait state
    /// is created by reflection from the trait name and set up against this card, only to fill the
    /// tooltip. A trait type the card already has is left to AddTooltipsCardTraits. Unlike the
    /// public overload, this one does not call CreateAdditionalTooltips.
    /// </summary>
    private void AddTooltipsUpgradedCardTraits(CardState cardState, CardStateModifiers cardStateModifiers) {
        if (cardStateModifiers != null) {
            List<CardUpgradeState> cardUpgrades = cardStateModifiers.GetCardUpgrades();
            foreach (CardUpgradeState cardUpgradeState in cardUpgrades) {
                foreach (CardTraitData cardTraitData in cardUpgradeState.GetTraitDataUpgrades()) {
                    string traitName = cardTraitData.GetTraitStateName();
                    if (TraitSupportedInTooltips(traitName) && !cardTraitData.GetTooltipSuppressed()) {
                        Type type = TypeNameCache.GetType(traitName);
                        if (!cardState.HasTrait(type)) {
                            var cardTraitState = (CardTraitState)Activator.CreateInstance(type);
                            cardTraitState.Setup(cardTraitData, cardState);
                            TooltipDesigner.TooltipDesignType tooltipDesignType = StatusEffectManager.Instance.GetTooltipDesignType(cardTraitState);

                            var tooltipUI = InstantiateTooltip(traitName, tooltipDesignType);
                            tooltipUI?.InitCardTrait(cardTraitState);
                        }
                    }

                    // handle the param effects
                    if (cardTraitData.GetParamStatusEffects() != null && !cardTraitData.GetStatusEffectTooltipsSuppressed()) {
                        foreach (var statusEffectData in cardTraitData.GetParamStatusEffects()) {
                            var tooltipStatusEffectUI = InstantiateTooltipStatusEffect(statusEffectData.statusId, StatusEffectManager.Instance);
                            tooltipStatusEffectUI?.InitStatusEffect(statusEffectData.statusId, StatusEffectManager.Instance);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Variant for an upgrade with no card. Trait states are set up against CardState.None and
    /// there is no check for traits already present, so each supported, unsuppressed trait gets a
    /// tooltip plus any extras it creates.
    /// </summary>
    public override void AddTooltipsUpgradedCardTraits(CardUpgradeState upgrade) {
        foreach (CardTraitData cardTraitData in upgrade.GetTraitDataUpgrades()) {
            string traitName = cardTraitData.GetTraitStateName();
            if (TraitSupportedInTooltips(traitName) && !cardTraitData.GetTooltipSuppressed()) {
                Type type = TypeNameCache.GetType(traitName);
                var cardTraitState = (CardTraitState)Activator.CreateInstance(type);
                cardTraitState.Setup(cardTraitData, CardState.None);
                TooltipDesigner.TooltipDesignType tooltipDesignType = StatusEffectManager.Instance.GetTooltipDesignType(cardTraitState);

                var tooltipUI = InstantiateTooltip(traitName, tooltipDesignType);
                tooltipUI?.InitCardTrait(cardTraitState);
                cardTraitState.CreateAdditionalTooltips(this);
            }
            
            // handle the param effects
            if (cardTraitData.GetParamStatusEffects() != null && !cardTraitData.GetStatusEffectTooltipsSuppressed()) {
                foreach (var statusEffectData in cardTraitData.GetParamStatusEffects()) {
                    var tooltipStatusEffectUI = InstantiateTooltipStatusEffect(statusEffectData.statusId, StatusEffectManager.Instance);
                    tooltipStatusEffectUI?.InitStatusEffect(statusEffectData.statusId, StatusEffectManager.Instance);
                }
            }
        }
    }

    /// <summary>
    /// For each effect this adds the generic effect tooltip, an optional room ability, the effect's
    /// own direct tooltips and its returned content list. It then lists the effects inside each
    /// card trigger.
    /// </summary>
    private void AddTooltipsCardEffects(CardState cardState, SaveManager saveManager) {
        foreach (CardEffectState cardEffectState in cardState.GetEffectStates()) {
            ICardEffect cardEffect = cardEffectState.GetCardEffect();
            // Spawn effects get no generic tooltip here; AddTooltipsCharacter covers them.
            if (!(cardEffect is CardEffectSpawnMonster)) {
                AddTooltipsCardEffect(this, cardEffectState, saveManager: saveManager);
            }

            if (cardEffect is CardEffectAttachTrainRoomAttachment) {
                var cardUpgradeData = cardEffectState.GetParamCardUpgradeData();
                // The room ability upgrade is shown as an ability tooltip rooted at this card.
                if ((cardUpgradeData is not null) && cardUpgradeData.GetRoomAbilityUpgrade()) {
                    AddAbilityCardTooltip(cardUpgradeData.GetRoomAbilityUpgrade(), cardState);
                }
            }           
            
            // This first hook lets the effect add tooltips to this container directly.
            cardEffect.CreateAdditionalTooltips(cardEffectState, this, saveManager);

            // A list is taken from the pool for each effect and given back at the end of that
            // iteration.
            using var cPool = GenericPools.GetList<TooltipContent>(out var tooltipContents);
            // Content is instantiated only when the effect reports true. Unlike the other effect
            // helpers, this call passes true as the third InstantiateTooltip argument.
            if (cardEffect.CreateAdditionalTooltips(cardEffectState.GetSourceCardEffectData(), tooltipContents, saveManager, cardState) == true) {
                foreach (TooltipContent tooltipContent in tooltipContents) {
                    TooltipUI tooltip = InstantiateTooltip(tooltipContent.tooltipId, tooltipContent.designType, true, tooltipContent.allowSecondaryPlacement);
                    if (tooltip != null) {
                        tooltip.Set(tooltipContent.title, tooltipContent.body);
                    }
                }
            }
        }

        foreach (CardTriggerEffectState cardTriggerState in cardState.GetTriggers()) {
            foreach (CardEffectState cardEffectState in cardTriggerState.GetCardEffectParams()) {
                AddTooltipsCardEffect(this, cardEffectState, saveManager: saveManager);
            }
        }
    }

    /// <summary>
    /// For each modifier this adds, in order: its title tooltip when it uses the title for the card
    /// description, tooltips for its parameter card effects and status effects, an optional keyword
    /// tooltip from extra title and body keys, any additional tooltip data, and a mapped status
    /// effect from RoomModsWithStatusEffectTooltip. It does nothing without the game managers, and
    /// the save manager for effects comes from them, not from a caller.
    /// </summary>
    private void AddRoomModifierDataTooltips(List<RoomModifierData> roomModifiersData) {
        if (AllGameManagers.Instance == null) {
            return;
        }
        var statusEffectManager = AllGameManagers.Instance.GetStatusEffectManager();
        var saveManager = AllGameManagers.Instance.GetSaveManager();

        foreach (RoomModifierData roomModifierData in roomModifiersData) {
            if (roomModifierData.GetUseTitleForCardDescription()) {
                TooltipDesigner.TooltipDesignType tooltipDesignType = statusEffectManager.GetTooltipDesignType(roomModifierData);
                var tooltipUI = InstantiateTooltip(roomModifierData.GetRoomStateModifierClassName(), tooltipDesignType);
                tooltipUI?.InitCardExplicitTooltip(roomModifierData.GetRoomStateModifierClassName(), roomModifierData.GetDescriptionKey());
            }

            foreach (CardEffectData cardEffectParam in roomModifierData.GetParamCardEffectData()) {
                AddTooltipsCardEffect(this, cardEffectParam, saveManager);
            }

            foreach (StatusEffectStackData statusEffectParam in roomModifierData.GetParamStatusEffects()) {
                var tooltipStatusEffectUI = InstantiateTooltipStatusEffect(statusEffectParam.statusId, StatusEffectManager.Instance);
                tooltipStatusEffectUI?.InitStatusEffect(statusEffectParam.statusId, StatusEffectManager.Instance);
            }

            // An empty extra title key means no extra tooltip.
            if (roomModifierData.GetExtraTooltipTitleKey() != string.Empty) {
                var tooltipUI = InstantiateTooltip(roomModifierData.GetExtraTooltipTitleKey(), TooltipDesigner.TooltipDesignType.Keyword);
                tooltipUI?.InitCardExplicitTooltip(roomModifierData.GetExtraTooltipTitleKey(), roomModifierData.GetExtraTooltipBodyKey());
            }

            foreach (AdditionalTooltipData additionalTooltipData in roomModifierData.GetAdditionalTooltips()) {
                // Entries whose content cannot be resolved are skipped.
                if (CardTooltipHelper.TryGetAdditionalTooltipContent(additionalTooltipData, out TooltipContent tooltipContent)) {
                    var tooltipUI = InstantiateTooltip(tooltipContent.tooltipId, tooltipContent.designType, false, tooltipContent.allowSecondaryPlacement);
                    tooltipUI?.Set(tooltipContent.title, tooltipContent.body);
                }
            }
            if (RoomModsWithStatusEffectTooltip.ContainsKey(roomModifierData.GetRoomStateModifierClassName())) {
                string roomModStatusEffect = RoomModsWithStatusEffectTooltip[roomModifierData.GetRoomStateModifierClassName()];
                var tooltipStatusEffectUI = InstantiateTooltipStatusEffect(roomModStatusEffect, StatusEffectManager.Instance);
                tooltipStatusEffectUI?.InitStatusEffect(roomModStatusEffect, StatusEffectManager.Instance);
            }
        }
    }

    /// <summary>
    /// Null modifiers add nothing; otherwise room modifiers from every upgrade are listed.
    /// </summary>
    private void AddUpgradedRoomModifierDataTooltips(CardStateModifiers cardStateModifiers) {
        if (cardStateModifiers != null) {
            foreach (CardUpgradeState cardUpgradeState in cardStateModifiers.GetCardUpgrades()) {
                AddRoomModifierDataTooltips(cardUpgradeState.GetRoomModifierUpgrades());
            }
        }
    }

    /// <summary>
    /// Uses the same trigger filter as AddTooltipsCardUpgrade: special ability and hidden triggers
    /// are skipped together with their effects.
    /// </summary>
    private void AddUpgradedCharacterTriggers(CardStateModifiers cardStateModifiers, SaveManager saveManager) {
        if (cardStateModifiers != null) {
            foreach (CardUpgradeState cardUpgradeState in cardStateModifiers.GetCardUpgrades()) {
                foreach (CharacterTriggerData triggerData in cardUpgradeState.GetTriggerUpgrades()) {
                    if (!CharacterTriggerData.IsSpecialAbilityTrigger(triggerData.GetTrigger()) && !triggerData.GetHideVisualAndIgnoreSilence()) {
                        var characterTriggerTooltip = InstantiateTooltipTrigger(triggerData, StatusEffectManager.Instance);
                        characterTriggerTooltip?.InitCharacterTriggerOnCard(triggerData, StatusEffectManager.Instance);

                        foreach (CardEffectData cardEffectData in triggerData.GetEffects()) {
                            AddTooltipsCardEffect(this, cardEffectData, saveManager);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Attach effects carry an upgrade, so a fresh CardUpgradeState is built from it and run
    /// through AddTooltipsCardUpgrade as if the card had that upgrade. Set-unit-ability effects
    /// show their ability card instead.
    /// </summary>
    private void AddTooltipsCardUpgradeAttachment(CardState cardState, SaveManager saveManager) {
        foreach (CardEffectState cardEffectState in cardState.GetEffectStates()) {
            ICardEffect cardEffect = cardEffectState.GetCardEffect();
            if (cardEffect is CardEffectAttachEquipment || cardEffect is CardEffectAttachTrainRoomAttachment) {
                var cardUpgradeData = cardEffectState.GetParamCardUpgradeData();
                var temporaryCardState = new CardUpgradeState();
                temporaryCardState.Setup(cardUpgradeData);
                AddTooltipsCardUpgrade(cardState, temporaryCardState, saveManager);
            }

            if(cardEffect is CardEffectSetUnitAbility) {
                AddAbilityCardTooltip(cardEffectState.GetParamCardData());
            }
        }
    }

    /// <summary>
    /// Only spawn effects contribute, and everything below repeats once for each spawn effect on
    /// the card.
    /// </summary>
    private void AddTooltipsCharacter(CardState cardState, CardStateModifiers cardModifiers, CardStateModifiers tempCardModifiers, SaveManager saveManager) {
        foreach (CardEffectState cardEffectState in cardState.GetEffectStates()) {
            ICardEffect cardEffect = cardEffectState.GetCardEffect();
            if (cardEffect is CardEffectSpawnMonster) {
                CharacterData characterData = cardEffectState.GetParamCharacterData();
                AddSpecialAbilityTooltips(characterData,cardState);
                // Status effects are read from the card state into a pooled list, which is
                // released when the using block ends.
                using (GenericPools.GetList<StatusEffectStackData>(out var statusEffectDatum)) { 
                    if (cardState.TryGetStatusEffects(statusEffectDatum)) { 
                        foreach (var statusEffectData in statusEffectDatum) {
                            var tooltipStatusEffectUI = InstantiateTooltipStatusEffect(statusEffectData.statusId, StatusEffectManager.Instance);
                            tooltipStatusEffectUI?.InitStatusEffect(statusEffectData.statusId, StatusEffectManager.Instance);
                        }
                    }
                }
                // Purified cards drop the character's own triggers and room modifiers, but
                // upgrade-added ones below are still shown.
                if (!cardState.IsPurified) {
                    foreach (CharacterTriggerData triggerData in characterData.GetTriggers()) {
                        if (!CharacterTriggerData.IsSpecialAbilityTrigger(triggerData.GetTrigger())) {
                            // The keyword tooltip needs a visible trigger with keyword text; its
                            // effects are listed even for hidden triggers.
                            if (!triggerData.GetHideVisualAndIgnoreSilence()) {
                                if (!string.IsNullOrEmpty(triggerData.GetKeywordText())) {
                                    var characterTriggerTooltip = InstantiateTooltipTrigger(triggerData, StatusEffectManager.Instance);
                                    characterTriggerTooltip?.InitCharacterTriggerOnCard(triggerData, StatusEffectManager.Instance);
                                }
                            }
                            foreach (CardEffectData cardEffectData in triggerData.GetEffects()) {
                                AddTooltipsCardEffect(this, cardEffectData, saveManager);
                            }
                        }
                    }
                }
                if (!cardState.IsPurified) {
                    AddRoomModifierDataTooltips(characterData.GetRoomModifiersData());
                }
                AddUpgradedRoomModifierDataTooltips(cardModifiers);
                AddUpgradedRoomModifierDataTooltips(tempCardModifiers);

                AddUpgradedCharacterTriggers(cardModifiers, saveManager);
                AddUpgradedCharacterTriggers(tempCardModifiers, saveManager);

                // Graft handling runs last, after all character and upgrade tooltips.
                AddTooltipsGraft(cardState, characterData);
            }
        }
    }
    
    /// <summary>
    /// Adds a healer tooltip keyed by the healer effect's state name, followed by the character's
    /// initial unit ability rooted at the spawning card.
    /// </summary>
    private void AddSpecialAbilityTooltips(CharacterData characterData, CardState cardState) {
        var healerEffect = characterData.GetHealerEffect();
        if (healerEffect != null) {
            var tooltipUI = InstantiateTooltip(healerEffect.GetEffectStateName(), TooltipDesigner.TooltipDesignType.Default);
            tooltipUI?.InitCharacterHealer(healerEffect, StatusEffectManager.Instance);
        }

        CardData initialAbility = CharacterState.GetInitialUnitAbility(characterData, cardState, out _);
        AddAbilityCardTooltip(initialAbility, rootCardState: cardState);
    }
    /// <summary>
    /// A null ability or a missing _saveManager adds nothing. Otherwise a cached ability card state
    /// is fetched and a unit_ability status tooltip is added; its body is replaced by the ability
    /// description and the incoming body is ignored. The ability card's own tooltips are then added
    /// by re-entering AddTooltipsForCardState.
    /// </summary>
    private void AddAbilityCardTooltip(CardData abilityCardData, CardState rootCardState = null) {
        if ((abilityCardData != null) && (_saveManager != null)) {
            var abilityCardState = UnitOrRoomAbilityCardStateCache.Instance.Get(abilityCardData, _saveManager.RelicManager, _saveManager);
            var tooltipStatusEffectUI = InstantiateTooltipStatusEffect("unit_ability", StatusEffectManager.Instance);
            tooltipStatusEffectUI?.InitUnitAbilityFromStatus("unit_ability", abilityCardData, StatusEffectManager.Instance, (body) => {
                return TooltipUI.AppendUnitAbilityDescToStatusEffectBody(string.Empty, abilityCardState, parentCardState: rootCardState);
            });
            // Add tooltips for effects _inside_ the ability card
            AddTooltipsForCardState(abilityCardState, _saveManager);
        }
    }

    /// <summary>
    /// Static so it can target any container. This state overload also carries the title style for
    /// status effect tooltips, which defaults to Normal.
    /// </summary>
    private static void AddTooltipsCardEffect(TooltipContainer tooltipContainer, CardEffectState cardEffectState, TooltipUI.TitleStyle statusEffectTooltipStyle = TooltipUI.TitleStyle.Normal, SaveManager saveManager = null) {
        var tooltipContents = CardTooltipHelper.GetCardEffectTooltipContents(cardEffectState, statusEffectTooltipStyle, saveManager);
        foreach (TooltipContent tooltipContent in tooltipContents) {
            var tooltip = tooltipContainer.InstantiateTooltip(tooltipContent.tooltipId, tooltipContent.designType, false, tooltipContent.allowSecondaryPlacement);
            tooltip?.Set(tooltipContent.title, tooltipContent.body);
        }
    }
    
    /// <summary>
    /// Data overload, used for trigger and room modifier parameters; each content item decides its
    /// own secondary placement.
    /// </summary>
    private static void AddTooltipsCardEffect(TooltipContainer tooltipContainer, CardEffectData cardEffectData, SaveManager saveManager) {
        var tooltipContents = CardTooltipHelper.GetCardEffectTooltipContents(cardEffectData, saveManager);
        foreach (TooltipContent tooltipContent in tooltipContents) {
            var tooltip = tooltipContainer.InstantiateTooltip(tooltipContent.tooltipId, tooltipContent.designType, false, tooltipContent.allowSecondaryPlacement);
            tooltip?.Set(tooltipContent.title, tooltipContent.body);
        }
    }

    /// <summary>
    /// On Monster cards, triggers with value 0 are skipped. All other triggers are shown unless
    /// their keyword tooltip is suppressed.
    /// </summary>
    private void AddTooltipsCardTriggers(CardState cardState) {
        foreach (CardTriggerEffectState cardTriggerEffectState in cardState.GetTriggers()){
            if ((cardState.GetCardType() != CardType.Monster) || (cardTriggerEffectState.GetTrigger() != 0)) {
                if (!cardTriggerEffectState.GetTriggerKeywordTooltipSuppressed()) {
                    AddTooltipsCardTrigger(cardTriggerEffectState);
                }
            }
        }
    }

    /// <summary>
    /// These trigger tooltips are instantiated with only an id and a design type, unlike the effect
    /// helpers.
    /// </summary>
    private void AddTooltipsCardTrigger(CardTriggerEffectState trigger) {
        var tooltipContents = CardTooltipHelper.GetCardTriggerTooltipContents(trigger);
        foreach (TooltipContent tooltipContent in tooltipContents) {
            var tooltip = InstantiateTooltip(tooltipContent.tooltipId, tooltipContent.designType);
            tooltip?.Set(tooltipContent.title, tooltipContent.body);
        }
    }

    /// <summary>
    /// Nothing is shown in the Hand state. Card lore keys come first, then those of the spawned
    /// character. Keys without a translation are logged and skipped, and each remaining key becomes
    /// a LoreHerzal tooltip content passed to ShowTooltip rather than InstantiateTooltip.
    /// </summary>
    private void AddCardLoreTooltips(CardState cardState) {
        if (parentCardUI.GetUIState() != CardUI.CardUIState.Hand) {
            foreach (string key in cardState.GetCardLoreTooltipKeys()) {
                if (!key.HasTranslation()) {
                    Log.Warning(LogGroups.Localization, $"Card lore tooltip mising localization. Card = {cardState.GetAssetName()}");
                    continue;
                }
                var tooltipContent = new TooltipContent(null, key.Localize(), TooltipDesigner.TooltipDesignType.LoreHerzal, key);
                ShowTooltip(tooltipContent);
            }

            CharacterData characterData = cardState.GetSpawnCharacterData();
            if (characterData != null) {
                foreach (string key in characterData.GetCharacterLoreTooltipKeys()) {
                    if (!key.HasTranslation()) {
                        Log.Warning(LogGroups.Localization, $"Character lore tooltip mising localization. Character = {characterData.name}");
                        continue;
                    }
                    var tooltipContent = new TooltipContent(null, key.Localize(), TooltipDesigner.TooltipDesignType.LoreHerzal, key);
                    ShowTooltip(tooltipContent);
                }
            }
        }
    }
}
