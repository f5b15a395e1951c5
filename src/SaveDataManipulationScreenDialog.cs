/*
 * Lets the player change the current save's deck and relics from a dialog. It can add every card,
 * add one chosen card to the deck or straight to hand, grant a chosen relic or enhancer, or clear
 * cards or relics. Start builds sorted name lists from AllGameData. Each Action method loads one
 * of these lists and a confirm callback into the shared dropdown, then shows it. On confirm, the
 * callback finds the data for the chosen name, applies the change and hides the dropdown. All
 * actions use managers that arrive through NewProviderAvailable, so those managers must be mapped
 * before any action runs.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Loading;
using UnityEngine;

public sealed class SaveDataManipulationScreenDialog : ScreenDialog, IClient {
    [SerializeField] AllGameData _allGameData;
    [SerializeField] ScreenDialogDropdown _dialogDropdown;
    [SerializeField] ScreenDialogInputField _dialogInputField;

    SaveManager _saveManager;
    PlayerManager _playerManager;
    ScreenManager _screenManager;
    CardManager _cardManager;
    AllGameManagers _allGameManagers;

    /// <summary>
    /// Dropdown option lists, filled once in Start. They hold names only, so each confirm callback
    /// searches AllGameData again, and when two entries share a name the first one found wins.
    /// </summary>
    List<string> CardNames;
    List<string> BlessingNames;
    List<string> EnhancerNames;


    void Start() {
        DepInjector.AddClient(this);
        _dialogDropdown.Hide();
        // Capacity is the full data count, but null entries and entries with an empty name are
        // skipped. The list can therefore end up shorter, and it never offers a blank option.
        CardNames = new List<string>(_allGameData.GetAllCardData().Count);
        foreach (CardData card in _allGameData.GetAllCardData()) {
            if (card != null && !string.IsNullOrEmpty(card.GetName())) {
                CardNames.Add(card.GetName());
            }
        }
        // Sorting only orders the dropdown. Lookups match by name, so the order of AllGameData
        // does not matter.
        CardNames.Sort();

        IReadOnlyList<CollectableRelicData> allBlessings = _allGameData.GetAllCollectableRelicData();
        BlessingNames = new List<string>(allBlessings.Count);
        foreach (CollectableRelicData blessing in allBlessings) {
            if (blessing != null && !string.IsNullOrEmpty(blessing.GetName())) {
                BlessingNames.Add(blessing.GetName());
            }
        }
        BlessingNames.Sort();

        List<EnhancerData> enhancerData = _allGameData.GetAllEnhancerData();
        EnhancerNames = new List<string>(enhancerData.Count);
        foreach (EnhancerData enhancer in enhancerData) {
            if (enhancer != null && !string.IsNullOrEmpty(enhancer.GetName())) {
                EnhancerNames.Add(enhancer.GetName());
            }
        }
        EnhancerNames.Sort();

    }

    void OnDestroy() {
        DepInjector.Remove<SaveDataManipulationScreenDialog>(this);
    }

    public void NewProviderAvailable(IProvider newProvider) {
        // Each manager field has one MapProvider call here and one UnmapProvider call in
        // ProviderRemoved. A new manager field needs both, or it stays null or keeps a removed
        // provider.
        DepInjector.MapProvider<SaveManager>(newProvider, ref _saveManager);
        DepInjector.MapProvider<PlayerManager>(newProvider, ref _playerManager);
        DepInjector.MapProvider<ScreenManager>(newProvider, ref _screenManager);
        DepInjector.MapProvider<CardManager>(newProvider, ref _cardManager);
        DepInjector.MapProvider<AllGameManagers>(newProvider, ref _allGameManagers);
    }

    public void NewProviderFullyInstalled(IProvider newProvider) {

    }

    public void ProviderRemoved(IProvider removeProvider) {
        DepInjector.UnmapProvider<SaveManager>(removeProvider, ref _saveManager);
        DepInjector.UnmapProvider<PlayerManager>(removeProvider, ref _playerManager);
        DepInjector.UnmapProvider<ScreenManager>(removeProvider, ref _screenManager);
        DepInjector.UnmapProvider<CardManager>(removeProvider, ref _cardManager);
        DepInjector.UnmapProvider<AllGameManagers>(removeProvider, ref _allGameManagers);
    }

    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID) {
        base.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID);

        // A close input cancels both the input field and the dropdown, whichever is open, and
        // still reports the input as handled.
        if (InputHelper.IsCloseInput(triggeredMappingID)) {
            _dialogInputField.Cancel();
            _dialogDropdown.Cancel();
            return true;
        }
        // Eat all screen inputs so the buttons in the dialog can be pressed
        return true;
    }

    public void ActionAddAllCards() {
        // Clearing first leaves exactly one copy of each non-null card in AllGameData. Unlike
        // ActionAddCard, cards are added directly, with no loading task and with the third
        // argument set to true.
        _saveManager.RemoveCardsFromDeck();

        foreach (CardData card in _allGameData.GetAllCardData()) {
            if (card != null) {
                _saveManager.AddCardToDeck(card, null, true);
            }
        }
    }

    public void ActionAddCard() {
        // The callback runs when the dropdown is confirmed, so the selection is read then, not
        // when the dropdown opens. If no card has the chosen name, the load is skipped but the
        // dropdown is still hidden.
        _dialogDropdown.Setup(CardNames, () => {
            CardData targetCard = FindSelectedCardData();
            if (targetCard != null) {
                // The deck change waits in the task's completion callback, so the card is added
                // only after LoadAdditionalCards finishes. The dropdown, by contrast, is hidden at
                // once.
                LoadingScreen.AddTask(new LoadAdditionalCards(targetCard, true, LoadingScreen.DisplayStyle.Spinner, () => {
                    _saveManager.AddCardToDeck(targetCard, null);
                }), true);
            }
            _dialogDropdown.Hide();
        });
        _dialogDropdown.Show();
    }

    public void ActionAddCardToHand() {
        _dialogDropdown.Setup(CardNames, () => {
            CardData targetCard = FindSelectedCardData();
            if (targetCard != null) {
                LoadingScreen.AddTask(new LoadAdditionalCards(targetCard, true, LoadingScreen.DisplayStyle.Spinner, () => {
                    // Adding returns the new card instance, and that exact instance is then drawn.
                    // The order matters here: the draw needs the state that AddCardToDeck just
                    // created.
                    CardState createdCardState = _saveManager.AddCardToDeck(targetCard, null);
                    _saveManager.DrawSpecificCard(createdCardState);
                }), true);
            }
            _dialogDropdown.Hide();
        });
        _dialogDropdown.Show();
    }

    public void ActionAddRelic() {
        _dialogDropdown.Setup(BlessingNames, () => {
            string relicName = _dialogDropdown.GetCurrentOption();
            foreach (CollectableRelicData relicData in _allGameData.GetAllCollectableRelicData()) {
                if (relicData?.GetName() == relicName) {
                    // A fresh RelicRewardData is made on each confirm and granted with both the
                    // system and the game-run managers. The break stops at the first relic with
                    // the chosen name; if none matches, nothing is granted.
                    var reward = ScriptableObject.CreateInstance<RelicRewardData>();
                    reward.SetRelicData(relicData);
                    reward.GrantReward(new GrantableRewardData.GrantParams {
                        systemManagers = _allGameManagers.GetSystemManagers(),
                        coreGameManagers = _allGameManagers.GetGameRunManagers()
                    });
                    break;
                }
            }
            _dialogDropdown.Hide();
        });
        _dialogDropdown.Show();
    }

    public void ActionAddEnhancer() {
        // Same flow as ActionAddRelic, using an EnhancerRewardData for the first enhancer whose
        // name matches.
        _dialogDropdown.Setup(EnhancerNames, () => {
            string enhancerName = _dialogDropdown.GetCurrentOption();
            foreach (EnhancerData d in _allGameData.GetAllEnhancerData()) {
                if (d?.GetName() == enhancerName) {
                    var reward = ScriptableObject.CreateInstance<EnhancerRewardData>();
                    reward.SetEnhancerData(d);
                    reward.GrantReward(new GrantableRewardData.GrantParams {
                        systemManagers = _allGameManagers.GetSystemManagers(),
                        coreGameManagers = _allGameManagers.GetGameRunManagers()
                    });
                    break;
                }
            }
            _dialogDropdown.Hide();
        });
        _dialogDropdown.Show();
    }

    public void ActionClearAllCards() {
        _saveManager.RemoveCardsFromDeck();
    }

    public void ActionClearAllRelics() {
        _saveManager.RemoveAllRelics();
    }

    // MARK: - Helpers

    CardData FindSelectedCardData() {
        // Returns null for an empty selection or when no card has that name, and callers then skip
        // loading. When names repeat, the first matching card wins.
        string selectedCard = _dialogDropdown.GetCurrentOption();
        if (string.IsNullOrEmpty(selectedCard)) {
            return null;
        }
        foreach (CardData cardData in _allGameData.GetAllCardData()) {
            if (cardData != null && cardData.GetName() == selectedCard) {
                return cardData;
            }
        }
        return null;
    }
}
