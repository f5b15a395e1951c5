/*
 * Shows the enemy compendium as two pages: base-game enemies, and Railforged enemies, which appear
 * only when that DLC is installed. InitializeImpl must run first. It builds one CharacterButtonUI
 * per logbook entry that isn't hidden, marks each as discovered from the metagame save, and wires
 * up the search, covenant-rank and difficulty-tier filters. Selecting a character chooses a
 * variant, sums stat bonuses from the chosen covenant rank or difficulty tier, and starts a
 * coroutine. That coroutine loads the character's assets before it fills the details panel. The
 * remembered selections, the rank and tier indexes, the current page and the single loading
 * coroutine are shared by the selection, filter and loading paths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using LansaLix.Audio;
using LansaLix.Loading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
/// <summary>
/// Overrides InitializeImpl, Open, Close and OnDestroy from CompendiumSection, and relies on its
/// saveManager, assetLoadingManager, metagameSave, soundManager and compendiumScreen being set.
/// </summary>
public sealed class CompendiumSectionEnemies : CompendiumSection
{
    /// <summary>
    /// Values are created by casting a position in variantButtons, so value N always stands for
    /// variantButtons[N] and for the Nth entry of a character's VariantCharacterDatas.
    /// </summary>
    private enum VariantButtonType
    {
        Variant1 = 0,
        Variant2,
        Variant3
    }

    [SerializeField]
    [AssertNotNull]
    private LayoutGroup enemiesContainer;
    [SerializeField]
    [AssertNotNull]
    private LayoutGroup railforgedEnemiesContainer;
    [SerializeField]
    [AssertNotNull]
    private ScrollRect enemiesScrollRectRoot;
    [SerializeField]
    [AssertNotNull]
    private ScrollRect railforgedEnemiesScrollRectRoot;
    [SerializeField]
    private GameUISelectableButton baseGameButton;
    [SerializeField]
    private GameUISelectableButton railforgedPageButton;
    [SerializeField]
    [AssertNotNull]
    private CompendiumEnemyDetailsUI characterDataUI;
    [SerializeField]
    [AssertNotNull]
    private SearchFilterUI searchFilterUI;
    [SerializeField]
    [AssertNotNull]
    private DropdownFilterUI covenantRankFilterUI;
    [SerializeField]
    [AssertNotNull]
    private DropdownFilterUI difficultyTierFilterUI;
    /// <summary>
    /// Its RegionRunData.DifficultyTiers list is indexed by difficultyTierIndex to find the
    /// mutators whose effects add stats on the Railforged page.
    /// </summary>
    [SerializeField]
    [AssertNotNull]
    private RunData railforgedRunData;
    /// <summary>
    /// Ordered by covenant rank; their effects feed relicEffectsDataLists, and entry 4 is passed to
    /// the details panel once the selected rank index reaches 4.
    /// </summary>
    [SerializeField]
    [AssertNotNull]
    private List<CovenantData> covenantData = new();
    [SerializeField]
    [AssertNotNull]
    private EnemyLogbookSortData enemyLogbookSortData;
    /// <summary>
    /// Shared by both pages; index i shows variant i of the selected character, and
    /// variantButtonColorSwappers is read at the same index, so it must be at least as long.
    /// </summary>
    [SerializeField]
    [AssertNotNull]
    private List<GameUISelectableButton> variantButtons = new();
    [SerializeField]
    [AssertNotNull]
    private List<ColorSwapper> variantButtonColorSwappers = new();
    [SerializeField]
    [AssertNotNull]
    private GameObject variantButtonRoot;
    /// <summary>
    /// Shown only when the selected character has two or more discovered variants to switch
    /// between.
    /// </summary>
    [SerializeField]
    [AssertNotNull]
    private GameObject buttonHintRoot;
    [SerializeField]
    [AssertNotNull]
    private Spinner loadingSpinner;
    /// <summary>
    /// Hidden while the spinner runs and shown again once the load finishes.
    /// </summary>
    [SerializeField]
    [AssertNotNull]
    private Transform placeholderCharacterImage;

    /// <summary>
    /// Filled in InitializeImpl; the Railforged list stays empty when the DLC is not installed, so
    /// filters on that page have nothing to act on.
    /// </summary>
    private List<CharacterButtonUI> baseGameCharacterButtons = new();
    private List<CharacterButtonUI> railforgedCharacterButtons = new();

    /// <summary>
    /// Remembered per page so Open can reselect the same character and filter changes can redraw it
    /// with new bonuses.
    /// </summary>
    private CharacterButtonUI lastSelectedBaseGameCharacterButtonUI;
    private CharacterButtonUI lastSelectedRailforgedCharacterButtonUI;

    /// <summary>
    /// Remembered per page and written through a ref parameter by SelectFirstVariantButton, so a
    /// rank or tier change can keep the variant the player was viewing.
    /// </summary>
    GameUISelectableButton lastSelectedBaseGameVariantButton;
    GameUISelectableButton lastSelectedRailforgedVariantButton;
    private VariantButtonType selectedTab;
    private bool variantsEnabled;

    /// <summary>
    /// Both are recomputed from zero each time a multi-variant character is selected;
    /// discoveredVariantCount decides whether the hint is shown.
    /// </summary>
    private int activeVariantCount;
    private int discoveredVariantCount;

    /// <summary>
    /// Position selected in the covenant rank filter; 0 means no bonuses, and values from 1 sum
    /// that many covenant levels.
    /// </summary>
    private int covenantRankIndex;
    /// <summary>
    /// Position selected in the difficulty tier filter, used directly as an index into
    /// DifficultyTiers and passed to the details panel plus one.
    /// </summary>
    private int difficultyTierIndex;

    /// <summary>
    /// Holds one effect list for each covenant whose GetEffects returned non-null, in covenantData
    /// order, and is read by rank index in GetAdditionalStat.
    /// </summary>
    private readonly List<List<RelicEffectData>> relicEffectsDataLists = new();
    /// <summary>
    /// Only one load runs at a time; StartLoadingCharacter stops this one before replacing it.
    /// </summary>
    private CoroutineController loadingCoroutine;
    /// <summary>
    /// Read once in InitializeImpl; page visibility and the Railforged branches test this cached
    /// value.
    /// </summary>
    private bool hasRailforgedDLC;

    /// <summary>
    /// Decides which button list the search filter walks, which stat source LoadCharacter reports,
    /// and which page controls RefreshPage shows.
    /// </summary>
    private GameObject currentScrollRectRootGameObject;

    /// <summary>
    /// Detaches the listeners InitializeImpl added, so the filter UIs no longer call back into this
    /// destroyed section.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();
        searchFilterUI.FilterChangedSignal.RemoveListener(HandleFilterChanged);
        covenantRankFilterUI.FilterChangedSignal.RemoveListener(HandleCovenantFilterChanged);
    }

    /// <summary>
    /// Returns early, leaving both button lists empty, if the save manager, asset loading manager
    /// or metagame save is missing; Open then finds no buttons to select.
    /// </summary>
    protected override void InitializeImpl()
    {
        if (saveManager == null)
        {
            return;
        }

        if (assetLoadingManager == null)
        {
            return;
        }

        if (metagameSave == null)
        {
            return;
        }

        hasRailforgedDLC = AppManager.PlatformServices.IsDlcInstalled(DLC.Railforged);

        searchFilterUI.SetUp(new SearchFilter());
        searchFilterUI.FilterChangedSignal.AddListener(HandleFilterChanged);

        covenantRankFilterUI.SetUp(new CovenantRankFilter());
        covenantRankFilterUI.FilterChangedSignal.AddListener(HandleCovenantFilterChanged);

        // The pooled list is returned when the method ends. Walking backwards lets RemoveAt drop
        // hidden entries without skipping any: removing index 3 shifts index 4 down into a slot
        // already visited.
        using var pool = GenericPools.GetList(out List<EnemyLogbookSortData.LogbookEnemyEntry> entries, enemyLogbookSortData.EnemyCharacterDatas);
        for (int i = entries.Count - 1; i >= 0; i--)
        {
            if (entries[i].CharacterData.GetHideInLogbook())
            {
                entries.RemoveAt(i);
            }
        }

        enemyLogbookSortData.GetAllVariantCharacterDatas();

        // Creates one CharacterButtonUI in enemiesContainer for each remaining entry, in the sort
        // data's order.
        baseGameCharacterButtons = GameObjectUtil.PopulateViewList<EnemyLogbookSortData.LogbookEnemyEntry, CharacterButtonUI>(enemiesContainer, entries);

        // Set the buttons as discovered or undiscovered on initialization
        foreach (CharacterButtonUI characterButton in baseGameCharacterButtons)
        {
            var characterData = characterButton.CharacterEntry?.CharacterData;
            if (characterData != null)
            {
                // A character counts as discovered if its own ID is in the save; the variant loop
                // below can also turn this on.
                bool isDiscovered = metagameSave.TryGetDiscoveredCharacterData(characterData.GetID(), out var discoveredCharacterData);

                // Check if this is a variant
                var variants = characterButton.CharacterEntry?.VariantCharacterDatas;
                if (variants != null && variants.Count > 0)
                {
                    // Stores one flag per variant in VariantCharacterDatas order, matching the
                    // variant button indexes used at selection. One discovered variant is enough
                    // to mark the whole character as discovered.
                    List<bool> discoveredVariants = new(variants.Count);
                    for (int i = 0; i < variants.Count; i++)
                    {
                        bool variantDiscovered = metagameSave.TryGetDiscoveredCharacterData(variants[i].GetID(), out var variantDiscoveredCharacterData);
                        discoveredVariants.Add(variantDiscovered);
                        if (variantDiscovered)
                        {
                            isDiscovered = true;
                        }
                    }
                    characterButton.SetVariantsDiscovered(discoveredVariants);
                }

                characterButton.SetIsDiscovered(isDiscovered);
            }
        }

        // The covenant effect lists are built only when covenant data is assigned.
        if (covenantData.Count > 0)
        {
            InitRelicEffectsLists();
        }

        // The Railforged filter, entries and buttons are built only with the DLC; this block
        // repeats the base-game steps against the Railforged data and container.
        if (hasRailforgedDLC)
        {
            difficultyTierFilterUI.SetUp(new DifficultyTierFilter());
            difficultyTierFilterUI.FilterChangedSignal.AddListener(HandleDifficultyTierFilterChanged);

            using var pool2 = GenericPools.GetList(out List<EnemyLogbookSortData.LogbookEnemyEntry> railforgedEntries, enemyLogbookSortData.RailforgedCharacterDatas);
            for (int i = railforgedEntries.Count - 1; i >= 0; i--)
            {
                if (railforgedEntries[i].CharacterData.GetHideInLogbook())
                {
                    railforgedEntries.RemoveAt(i);
                }
            }

            enemyLogbookSortData.GetAllRailforgedVariantCharacterDatas();

            railforgedCharacterButtons = GameObjectUtil.PopulateViewList<EnemyLogbookSortData.LogbookEnemyEntry, CharacterButtonUI>(railforgedEnemiesContainer, railforgedEntries);

            // Set the buttons as discovered or undiscovered on initialization
            foreach (CharacterButtonUI characterButton in railforgedCharacterButtons)
            {
                var characterData = characterButton.CharacterEntry?.CharacterData;
                if (characterData != null)
                {
                    bool isDiscovered = metagameSave.TryGetDiscoveredCharacterData(characterData.GetID(), out var discoveredCharacterData);

                    // Check if this is a variant
                    var variants = characterButton.CharacterEntry?.VariantCharacterDatas;
                    if (variants != null && variants.Count > 0)
                    {
                        List<bool> discoveredVariants = new(variants.Count);
                        for (int i = 0; i < variants.Count; i++)
                        {
                            bool variantDiscovered = metagameSave.TryGetDiscoveredCharacterData(variants[i].GetID(), out var variantDiscoveredCharacterData);
                            discoveredVariants.Add(variantDiscovered);
                            if (variantDiscovered)
                            {
                                isDiscovered = true;
                            }
                        }
                        characterButton.SetVariantsDiscovered(discoveredVariants);
                    }

                    characterButton.SetIsDiscovered(isDiscovered);
                }
            }
        }

        // Default page is enemies
        SetScrollViewRoot(enemiesScrollRectRoot.gameObject);
    }

    /// <summary>
    /// Marks only the given button as chosen and remembers it. It then computes the covenant
    /// bonuses and either loads the character directly or sets up the variant buttons and loads a
    /// variant. If selectCharacterButton is false, input focus is not moved. If
    /// selectFirstVariantButton is false, the remembered variant is kept while it is still
    /// interactable.
    /// </summary>
    private void SelectBaseGameCharacterButton(CharacterButtonUI button, bool selectCharacterButton = true, bool selectFirstVariantButton = true)
    {
        foreach (var x in baseGameCharacterButtons)
        {
            bool isCharacterButtonSelected = x == button;
            x.SetIsChosen(isCharacterButtonSelected);
        }

        AllGameManagers allGameManagers = AllGameManagers.Instance;
        if (button.CharacterEntry != null && compendiumScreen != null && allGameManagers != null)
        {
            lastSelectedBaseGameCharacterButtonUI = button;
            if (selectCharacterButton)
            {
                InputManager.Inst.SelectGameUIComponent(lastSelectedBaseGameCharacterButtonUI.Button, allowClearingSelection: true, reselect: false);
            }

            // Rank 0 skips all four sums and uses zero bonuses.
            int addHealth = covenantRankIndex == 0 ? 0 : GetAdditionalMaxHealth(lastSelectedBaseGameCharacterButtonUI, false);
            int addAttack = covenantRankIndex == 0 ? 0 : GetAdditionalAttack(lastSelectedBaseGameCharacterButtonUI, false);
            int addHealthPercent = covenantRankIndex == 0 ? 0 : GetAdditionalMaxHealthPercent(lastSelectedBaseGameCharacterButtonUI, false);
            int addAttackPercent = covenantRankIndex == 0 ? 0 : GetAdditionalAttackPercent(lastSelectedBaseGameCharacterButtonUI, false);

            if (button.CharacterEntry.HasMultipleVariants)
            {
                variantButtonRoot.SetActive(true);

                activeVariantCount = 0;
                discoveredVariantCount = 0;

                // Example: with 2 variants and 3 buttons, buttons 0 and 1 are shown and button 2
                // is hidden. If only variant 1 is discovered, activeVariantCount ends at 2 and
                // discoveredVariantCount at 1, so the hint stays hidden.
                for (int i = 0; i < variantButtons.Count; i++)
                {
                    bool hasButton = i < button.CharacterEntry.VariantCharacterDatas.Count;
                    variantButtons[i].gameObject.SetActive(hasButton);

                    // The Count check guards against the button's discovery list being shorter
                    // than the variant list; an undiscovered variant's button stays visible but
                    // cannot be clicked.
                    var isDiscovered = hasButton && button.VariantsDiscovered.Count > i && button.VariantsDiscovered[i];
                    variantButtons[i].interactable = isDiscovered;
                    variantButtonColorSwappers[i].SetAlternativeColor(isDiscovered);

                    if (hasButton)
                    {
                        activeVariantCount++;
                    }

                    if (isDiscovered)
                    {
                        discoveredVariantCount++;
                    }
                }

                variantsEnabled = true;

                // A button that is still interactable must have an index below the variant count,
                // so its position in variantButtons is a valid variant index for
                // RefreshSelectedVariant.
                if (selectFirstVariantButton || lastSelectedBaseGameVariantButton == null)
                {
                    SelectFirstVariantButton(ref lastSelectedBaseGameVariantButton, button, addHealth, addAttack, addHealthPercent, addAttackPercent);
                }
                else if (lastSelectedBaseGameVariantButton != null && lastSelectedBaseGameVariantButton.interactable)
                {
                    int baseGameTab = variantButtons.IndexOf(lastSelectedBaseGameVariantButton);
                    RefreshSelectedVariant(baseGameTab, button, addHealth, addAttack, addHealthPercent, addAttackPercent);
                    RefreshVariantButtons(lastSelectedBaseGameVariantButton, (VariantButtonType)baseGameTab);
                }
                else
                {
                    SelectFirstVariantButton(ref lastSelectedBaseGameVariantButton, button, addHealth, addAttack, addHealthPercent, addAttackPercent);
                }

                if (discoveredVariantCount < 2)
                {
                    buttonHintRoot.SetActive(false);
                }
                else
                {
                    buttonHintRoot.SetActive(true);
                }
            }
            else
            {
                // Passing null as the variant makes LoadCharacter fall back to the entry's own
                // CharacterData.
                StartLoadingCharacter(button.CharacterEntry, button.IsDiscovered, null, addHealth, addAttack, addHealthPercent, addAttackPercent);

                variantButtonRoot.SetActive(false);
                foreach (var x in variantButtons)
                {
                    x.gameObject.SetActive(false);
                }

                variantsEnabled = false;
                activeVariantCount = 0;
            }

            return;
        }

        // Reached when the button has no entry or the compendium screen or game managers are
        // missing; the details panel is emptied instead of loaded.
        characterDataUI.Clear();
    }

    /// <summary>
    /// Mirrors SelectBaseGameCharacterButton, but takes its bonuses from difficultyTierIndex and
    /// the Railforged mutators, and remembers the Railforged button and variant fields.
    /// </summary>
    private void SelectRailforgedCharacterButton(CharacterButtonUI button, bool selectCharacterButton = true, bool selectFirstVariantButton = true)
    {
        foreach (var x in railforgedCharacterButtons)
        {
            bool isCharacterButtonSelected = x == button;
            x.SetIsChosen(isCharacterButtonSelected);
        }

        AllGameManagers allGameManagers = AllGameManagers.Instance;
        if (button.CharacterEntry != null && compendiumScreen != null && allGameManagers != null)
        {
            lastSelectedRailforgedCharacterButtonUI = button;
            if (selectCharacterButton)
            {
                InputManager.Inst.SelectGameUIComponent(lastSelectedRailforgedCharacterButtonUI.Button, allowClearingSelection: true, reselect: false);
            }

            // Tier index 0 gives zero bonuses here, although GetAdditionalStat on its own would
            // still read tier 0's mutators.
            int addHealth = difficultyTierIndex == 0 ? 0 : GetAdditionalMaxHealth(lastSelectedRailforgedCharacterButtonUI, true);
            int addAttack = difficultyTierIndex == 0 ? 0 : GetAdditionalAttack(lastSelectedRailforgedCharacterButtonUI, true);
            int addHealthPercent = difficultyTierIndex == 0 ? 0 : GetAdditionalMaxHealthPercent(lastSelectedRailforgedCharacterButtonUI, true);
            int addAttackPercent = difficultyTierIndex == 0 ? 0 : GetAdditionalAttackPercent(lastSelectedRailforgedCharacterButtonUI, true);

            if (button.CharacterEntry.HasMultipleVariants)
            {
                variantButtonRoot.SetActive(true);

                activeVariantCount = 0;
                discoveredVariantCount = 0;

                for (int i = 0; i < variantButtons.Count; i++)
                {
                    bool hasButton = i < button.CharacterEntry.VariantCharacterDatas.Count;
                    variantButtons[i].gameObject.SetActive(hasButton);

                    var isDiscovered = hasButton && button.VariantsDiscovered.Count > i && button.VariantsDiscovered[i];
                    variantButtons[i].interactable = isDiscovered;
                    variantButtonColorSwappers[i].SetAlternativeColor(isDiscovered);

                    if (hasButton)
                    {
                        activeVariantCount++;
                    }

                    if (isDiscovered)
                    {
                        discoveredVariantCount++;
                    }
                }

                variantsEnabled = true;

                if (selectFirstVariantButton || lastSelectedRailforgedVariantButton == null)
                {
                    SelectFirstVariantButton(ref lastSelectedRailforgedVariantButton, button, addHealth, addAttack, addHealthPercent, addAttackPercent);
                }
                else if (lastSelectedRailforgedVariantButton != null && lastSelectedRailforgedVariantButton.interactable)
                {
                    int railforgedTab = variantButtons.IndexOf(lastSelectedRailforgedVariantButton);
                    RefreshSelectedVariant(railforgedTab, button, addHealth, addAttack, addHealthPercent, addAttackPercent);
                    RefreshVariantButtons(lastSelectedRailforgedVariantButton, (VariantButtonType)railforgedTab);
                }
                else
                {
                    SelectFirstVariantButton(ref lastSelectedRailforgedVariantButton, button, addHealth, addAttack, addHealthPercent, addAttackPercent);
                }

                if (discoveredVariantCount < 2)
                {
                    buttonHintRoot.SetActive(false);
                }
                else
                {
                    buttonHintRoot.SetActive(true);
                }
            }
            else
            {
                StartLoadingCharacter(button.CharacterEntry, button.IsDiscovered, null, addHealth, addAttack, addHealthPercent, addAttackPercent);

                variantButtonRoot.SetActive(false);
                foreach (var x in variantButtons)
                {
                    x.gameObject.SetActive(false);
                }

                variantsEnabled = false;
                activeVariantCount = 0;
            }

            return;
        }

        characterDataUI.Clear();
    }

    /// <summary>
    /// Stops any load left from a previous visit before selecting, so an older coroutine cannot
    /// fill the panel after the new selection.
    /// </summary>
    public override void Open(bool openedFromGameplay)
    {
        base.Open(openedFromGameplay);

        StopLoadingCharacter();

        // Select the first discovered button
        if (baseGameCharacterButtons.Count > 0)
        {
            // Prefers the remembered button, then the first discovered one, then the first in the
            // list. For example, if nothing is remembered and only the third button is discovered,
            // the third is selected and scrolled into view.
            var buttonToSelect = lastSelectedBaseGameCharacterButtonUI ?? GetFirstDiscoveredBaseGameCharacterButtonUI() ?? baseGameCharacterButtons[0];
            SelectBaseGameCharacterButton(buttonToSelect);
            SnapTo(enemiesScrollRectRoot, buttonToSelect.gameObject.GetComponent<RectTransform>(), enemiesContainer);
        }
    }

    /// <summary>
    /// Stops the pending load so the panel isn't filled after the section closes.
    /// </summary>
    public override void Close()
    {
        base.Close();
        StopLoadingCharacter();
    }

    /// <summary>
    /// Plays the page-turn sound only when the page actually changes. It then updates visibility
    /// and clears the search filter plus the rank or tier filter of the page now shown.
    /// </summary>
    private void SetScrollViewRoot(GameObject scrollRectRootGameObject)
    {
        if (currentScrollRectRootGameObject != scrollRectRootGameObject && soundManager != null)
        {
            soundManager?.PlaySfx("UI_Logbook_PageTurn");
        }

        currentScrollRectRootGameObject = scrollRectRootGameObject;

        RefreshPage();

        searchFilterUI.Clear();
        if (scrollRectRootGameObject == railforgedEnemiesScrollRectRoot.gameObject)
        {
            difficultyTierFilterUI.Clear();
        }
        else if (scrollRectRootGameObject == enemiesScrollRectRoot.gameObject)
        {
            covenantRankFilterUI.Clear();
        }
    }

    /// <summary>
    /// Each page's scroll view and filter are active only while that page is current. The button
    /// shown is the one that switches to the other page, and every Railforged element also needs
    /// the DLC.
    /// </summary>
    private void RefreshPage()
    {
        enemiesScrollRectRoot.gameObject.SetActive(currentScrollRectRootGameObject == enemiesScrollRectRoot.gameObject);
        railforgedEnemiesScrollRectRoot.gameObject.SetActive(hasRailforgedDLC && currentScrollRectRootGameObject == railforgedEnemiesScrollRectRoot.gameObject);

        baseGameButton.gameObject.SetActive(currentScrollRectRootGameObject == railforgedEnemiesScrollRectRoot.gameObject);
        railforgedPageButton.gameObject.SetActive(hasRailforgedDLC && currentScrollRectRootGameObject == enemiesScrollRectRoot.gameObject);

        covenantRankFilterUI.gameObject.SetActive(currentScrollRectRootGameObject == enemiesScrollRectRoot.gameObject);
        difficultyTierFilterUI.gameObject.SetActive(hasRailforgedDLC && currentScrollRectRootGameObject == railforgedEnemiesScrollRectRoot.gameObject);
    }

    /// <summary>
    /// Returns without changes when there is no save manager, since the search filter needs it to
    /// test each character.
    /// </summary>
    private void HandleFilterChanged()
    {
        if (saveManager == null)
        {
            return;
        }

        // Only the current page's buttons are filtered; buttons on the other page keep their
        // previous visibility.
        var charButtons = currentScrollRectRootGameObject == railforgedEnemiesScrollRectRoot.gameObject ? railforgedCharacterButtons : baseGameCharacterButtons;

        foreach (var characterButtonUI in charButtons)
        {
            bool hideCharacter = false;
            if (searchFilterUI.Filter != null && characterButtonUI.CharacterEntry != null)
            {
                // A character is hidden only when a filter exists, the button has an entry, and
                // the filter rejects it; anything else is shown.
                if (!searchFilterUI.Filter.FilterCharacterData(characterButtonUI.CharacterEntry.CharacterData, characterButtonUI.IsDiscovered, saveManager))
                {
                    hideCharacter = true;
                }
            }

            // Should only activate characters when there is no reason to keep them hidden
            bool showCharacter = !hideCharacter;
            characterButtonUI.gameObject.SetActive(showCharacter);
        }

        // Re-stripes backgrounds over visible buttons only. If A, C and D are visible and B is
        // hidden, A and D get the alternative color and C does not.
        int activeIndex = 0;
        foreach (var characterButtonUI in charButtons)
        {
            if (characterButtonUI.gameObject.activeSelf)
            {
                characterButtonUI.BgColorSwapper.SetAlternativeColor(activeIndex % 2 == 0);
                activeIndex++;
            }
        }
    }

    /// <summary>
    /// A filter that is missing or of another type resets the rank to 0. The character is then
    /// reselected without moving focus and keeping its variant, so only the bonuses change.
    /// </summary>
    private void HandleCovenantFilterChanged()
    {
        var filter = covenantRankFilterUI.Filter as CovenantRankFilter;
        covenantRankIndex = filter?.GetSelectedIndex() ?? 0;

        if (lastSelectedBaseGameCharacterButtonUI == null)
        {
            return;
        }

        SelectBaseGameCharacterButton(lastSelectedBaseGameCharacterButtonUI, false, false);
    }

    /// <summary>
    /// Same as the covenant handler, but for the Railforged page's tier filter and remembered
    /// button.
    /// </summary>
    private void HandleDifficultyTierFilterChanged()
    {
        var filter = difficultyTierFilterUI.Filter as DifficultyTierFilter;
        difficultyTierIndex = filter?.GetSelectedIndex() ?? 0;

        if (lastSelectedRailforgedCharacterButtonUI == null)
        {
            return;
        }

        SelectRailforgedCharacterButton(lastSelectedRailforgedCharacterButtonUI, false, false);
    }

    /// <summary>
    /// Returns null when no base-game character is discovered, letting Open fall back to the first
    /// button.
    /// </summary>
    private CharacterButtonUI GetFirstDiscoveredBaseGameCharacterButtonUI()
    {
        foreach (var characterButtonUI in baseGameCharacterButtons)
        {
            if (characterButtonUI.IsDiscovered)
            {
                return characterButtonUI;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns null when no Railforged character is discovered.
    /// </summary>
    private CharacterButtonUI GetFirstDiscoveredRailforgedCharacterButtonUI()
    {
        foreach (var characterButtonUI in railforgedCharacterButtons)
        {
            if (characterButtonUI.IsDiscovered)
            {
                return characterButtonUI;
            }
        }
        return null;
    }

    /// <summary>
    /// Loads the first variant whose button is interactable, marks that button active, and writes
    /// it into the caller's remembered field through the ref. When no variant is discovered,
    /// variant 0 loads without changing button states or the remembered field.
    /// </summary>
    private void SelectFirstVariantButton(ref GameUISelectableButton lastButtonToSet, CharacterButtonUI button, int addHealth, int addAttack, int addHealthPercent, int addAttackPercent)
    {
        bool hasInteractable = false;

        for (int i = 0; i < variantButtons.Count; i++)
        {
            if (variantButtons[i].interactable)
            {
                hasInteractable = true;

                RefreshSelectedVariant(i, button, addHealth, addAttack, addHealthPercent, addAttackPercent);
                RefreshVariantButtons(variantButtons[i], (VariantButtonType)i);
                lastButtonToSet = variantButtons[i];
                break;
            }
        }

        if (!hasInteractable)
        {
            RefreshSelectedVariant(0, button, addHealth, addAttack, addHealthPercent, addAttackPercent);
        }
    }

    /// <summary>
    /// Resets every variant button to Enabled before activating the given one, so at most one
    /// button looks activated after each call.
    /// </summary>
    private void RefreshVariantButtons(GameUISelectableButton button, VariantButtonType variantButtonType)
    {
        selectedTab = variantButtonType;

        foreach (var x in variantButtons)
        {
            x.SetState(GameUISelectableButton.State.Enabled);
        }

        button.SetState(GameUISelectableButton.State.Activated);
    }

    /// <summary>
    /// The index must be valid for VariantCharacterDatas; callers pass either an interactable
    /// button's position, which is always below the variant count, or 0.
    /// </summary>
    private void RefreshSelectedVariant(int index, CharacterButtonUI button, int addHealth, int addAttack, int addHealthPercent, int addAttackPercent)
    {
        AllGameManagers allGameManagers = AllGameManagers.Instance;
        if (button.CharacterEntry != null && compendiumScreen != null && allGameManagers != null)
        {
            CharacterData characterData = button.CharacterEntry.VariantCharacterDatas[index];
            StartLoadingCharacter(button.CharacterEntry, button.IsDiscovered, characterData, addHealth, addAttack, addHealthPercent, addAttackPercent);
        }
    }

    /// <summary>
    /// True only while a load started by StartLoadingCharacter is still running.
    /// </summary>
    private bool IsLoading()
    {
        return loadingCoroutine != null && loadingCoroutine.IsRunning();
    }

    /// <summary>
    /// Stopping first means a quick change of selection can't let an older, slower load finish
    /// later and overwrite the panel.
    /// </summary>
    private void StartLoadingCharacter(EnemyLogbookSortData.LogbookEnemyEntry entry, bool isDiscovered, CharacterData characterData, int modifyHealth, int modifyAttack, int modifyHealthPercent, int modifyAttackPercent)
    {
        StopLoadingCharacter();
        loadingCoroutine = this.StartCoroutineController(LoadCharacter(entry, isDiscovered, characterData, modifyHealth, modifyAttack, modifyHealthPercent, modifyAttackPercent));
    }

    private void StopLoadingCharacter()
    {
        loadingCoroutine?.Stop();
    }

    /// <summary>
    /// Exits without touching the UI if a required manager or the screen is missing. Otherwise it
    /// clears the panel, shows the spinner and, if needed, queues a load and waits for it. It then
    /// fills the panel with the page-specific stat source.
    /// </summary>
    private IEnumerator LoadCharacter(EnemyLogbookSortData.LogbookEnemyEntry entry, bool isDiscovered, CharacterData characterData, int modifyHealth, int modifyAttack, int modifyHealthPercent, int modifyAttackPercent)
    {
        AllGameManagers allGameManagers = AllGameManagers.Instance;

        if (assetLoadingManager == null)
        {
            yield break;
        }

        if (allGameManagers == null)
        {
            yield break;
        }

        if (compendiumScreen == null)
        {
            yield break;
        }

        // A null variant, as passed for single-variant characters, falls back to the entry's own
        // data; if that is also null, nothing is shown.
        characterData = characterData.OrNull() ?? entry.CharacterData;
        if (characterData == null)
        {
            yield break;
        }

        List<CharacterData> charactersToLoad = new()
        {
            characterData
        };

        // The panel is cleared and the spinner shown before any wait, so stale details never sit
        // beside the spinner.
        characterDataUI.Clear();

        placeholderCharacterImage.gameObject.SetActive(false);
        loadingSpinner.Toggle(true);

        // Load all characters in chain, show loading screen if we need to load something
        if (!assetLoadingManager.AreAllLoaded(charactersToLoad))
        {
            // Allow one frame to pass before starting the load.
            yield return null;
            // Waits each frame until the asset loading manager reports every queued character
            // loaded; if the load never completes, the coroutine keeps waiting until it is
            // stopped.
            LoadingScreen.AddTask(new LoadCharactersForCompendium(charactersToLoad, LoadingScreen.DisplayStyle.BackgroundInvisible));
            yield return new WaitUntil(() => assetLoadingManager.AreAllLoaded(charactersToLoad));
        }

        // The spinner is turned off before the inactive check, so it is not left spinning when the
        // section was hidden during the wait.
        loadingSpinner.Toggle(false);
        placeholderCharacterImage.gameObject.SetActive(true);

        // Try not to do any UI stuff if the game object is disabled. IE: We probably just switched to a different screen.
        if (GameObjectUtil.IsDestroyedOrInactive(this))
        {
            yield break;
        }

        // The page is read after the wait, so it reflects the page shown when loading ends. The
        // Railforged page passes no covenant and the tier index plus one (tier index 0 sends 1).
        // The base page passes covenantData[4] from rank index 4 upward, and 1.
        if (hasRailforgedDLC && currentScrollRectRootGameObject == railforgedEnemiesScrollRectRoot.gameObject)
        {
            characterDataUI.Set(enemyLogbookSortData, entry, isDiscovered, compendiumScreen, allGameManagers, characterData, modifyHealth, modifyAttack, modifyHealthPercent, modifyAttackPercent, null, difficultyTierIndex + 1);
        }
        else
        {
            characterDataUI.Set(enemyLogbookSortData, entry, isDiscovered, compendiumScreen, allGameManagers, characterData, modifyHealth, modifyAttack, modifyHealthPercent, modifyAttackPercent, covenantRankIndex < 4 ? null : covenantData[4], 1);
        }
    }

    /// <summary>
    /// Rebuilds the lists from scratch and skips covenants whose effects are null, so repeated
    /// calls do not duplicate entries.
    /// </summary>
    private void InitRelicEffectsLists()
    {
        relicEffectsDataLists.Clear();

        foreach (var covenant in covenantData)
        {
            // Get the effects from the covenant itself
            List<RelicEffectData> covenantEffects = covenant.GetEffects();
            if (covenantEffects != null)
            {
                relicEffectsDataLists.Add(covenantEffects);
            }
        }
    }

    private int GetAdditionalMaxHealth(CharacterButtonUI button, bool isRailforged)
    {
        return GetAdditionalStat(button, "RelicEffectModifyCharacterMaxHealth", isRailforged);
    }

    private int GetAdditionalAttack(CharacterButtonUI button, bool isRailforged)
    {
        return GetAdditionalStat(button, "RelicEffectModifyCharacterAttackDamage", isRailforged);
    }

    /// <summary>
    /// Both percentage getters look for the same effect name; the boolean parameter selects the
    /// max-health effects (true) or the attack effects (false).
    /// </summary>
    private int GetAdditionalMaxHealthPercent(CharacterButtonUI button, bool isRailforged)
    {
        return GetAdditionalStat(button, "RelicEffectModifyCharacterAttackOrHealthPercentage", isRailforged, true);
    }

    private int GetAdditionalAttackPercent(CharacterButtonUI button, bool isRailforged)
    {
        return GetAdditionalStat(button, "RelicEffectModifyCharacterAttackOrHealthPercentage", isRailforged, false);
    }

    /// <summary>
    /// Sums the integer parameter of every effect with the given name whose subtype parameter is
    /// one of the character's subtypes. A null isMaxHealthPercent counts effects whatever their
    /// boolean parameter; otherwise only matching ones count.
    /// </summary>
    private int GetAdditionalStat(CharacterButtonUI button, string effectType, bool isRailforged, bool? isMaxHealthPercent = null)
    {
        int additionalStat = 0;
        if (isRailforged)
        {
            // The Railforged page counts only the mutators of the single selected tier, not the
            // tiers below it.
            List<MutatorData> mutators = railforgedRunData.RegionRunData.DifficultyTiers[difficultyTierIndex].AdditionalMutators;
            foreach (var mutator in mutators)
            {
                foreach (var effect in mutator.GetEffects())
                {
                    if (effect.GetEffectClassOrStateName() == effectType)
                    {
                        SubtypeData characterSubtype = effect.GetParamCharacterSubtype();
                        if (characterSubtype != null &&
                            button.CharacterEntry != null &&
                            button.CharacterEntry.CharacterData.GetSubtypes().Contains(characterSubtype))
                        {
                            // Only count percentage effects of the requested kind
                            if (isMaxHealthPercent != null &&
                                isMaxHealthPercent != effect.GetParamBool())
                            {
                                continue;
                            }

                            // Example: two matching effects with parameters 5 and 10 on a
                            // character carrying their subtype add up to 15.
                            additionalStat += effect.GetParamInt();
                        }
                    }
                }
            }
        }
        else
        {
            // Rank 0 adds nothing. For rank r the loop reads lists 1 through r, so list 0 is never
            // summed; rank 2 adds the matching effects of lists 1 and 2.
            if (covenantRankIndex == 0)
            {
                return additionalStat;
            }

            // Sum the effects of every covenant level up to and including the selected rank
            for (int i = 1; i < covenantRankIndex + 1; i++)
            {
                foreach (var effectData in relicEffectsDataLists[i])
                {
                    if (effectData.GetEffectClassOrStateName() == effectType)
                    {
                        SubtypeData characterSubtype = effectData.GetParamCharacterSubtype();
                        if (characterSubtype != null &&
                            button.CharacterEntry != null &&
                            button.CharacterEntry.CharacterData.GetSubtypes().Contains(characterSubtype))
                        {
                            // Only count percentage effects of the requested kind
                            if (isMaxHealthPercent != null &&
                                isMaxHealthPercent != effectData.GetParamBool())
                            {
                                continue;
                            }

                            additionalStat += effectData.GetParamInt();
                        }
                    }
                }
            }
        }

        return additionalStat;
    }

    /// <summary>
    /// Snaps the Scroll Rect content to the Rect Transform of a child.
    /// Assumes the Child is already a child of the Content (otherwise there wouldn't be anything to snap to).
    /// </summary>
    /// <param name="scrollRect">The base Scroll Rect</param> 
    /// <param name="childTransform">The Rect Transform of the child object within the content</param> 
    /// <param name="layoutGroup">The layout group whose top padding offsets the target</param> 
    public void SnapTo(ScrollRect scrollRect, RectTransform childTransform, LayoutGroup layoutGroup)
    {
        // Forces layout to run first so the child's position reflects any buttons just activated
        // or hidden.
        Canvas.ForceUpdateCanvases();

        Vector3 scrollTarget = childTransform.position;
        // Shifts the target up by the layout group's top padding, so the padding above the snapped
        // button is scrolled into view with it.
        scrollTarget.y += layoutGroup.padding.top;

        // Both points are converted into the scroll rect's local space. Their difference becomes
        // the content's anchored position, which moves the target toward the scroll rect's local
        // origin.
        scrollRect.content.anchoredPosition =
            (Vector2)scrollRect.transform.InverseTransformPoint(scrollRect.content.position)
            - (Vector2)scrollRect.transform.InverseTransformPoint(scrollTarget);
    }
}
