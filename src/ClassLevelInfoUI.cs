/*
 * Shows the class picked for one slot (main or sub class): its title, large icon, the chosen
 * champion's portrait and the other champion's portrait, plus a hover tooltip previewing that
 * champion's cards. Initialize must run first, because SetClass returns early while saveManager is
 * null and ApplyScreenInput ignores input until both managers are set. The owning screen forwards
 * input to ApplyScreenInput. In editable mode that method raises EditButtonTriggeredSignal or
 * toggles the champion index between 0 and 1; otherwise it drives the hover preview, the card
 * details screen and the zoom hint. A non-empty currentlySelectedCards marks the preview as open,
 * so changing class or champion hides and rebuilds it.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

public sealed class ClassLevelInfoUI : MonoBehaviour
{
    [SerializeField]
    [LocalizedTextKeyAttribute]
    private string randomTitleKey = String.Empty;
    [SerializeField] [AssertNotNull] private RectTransform     rt;
    public                                   Signal<ClassLevelInfoUI> EditButtonTriggeredSignal { get; } = new Signal<ClassLevelInfoUI>();
    /// <summary>
    /// When true, the preview lists the champion card before the starter card; otherwise only the
    /// starter card is listed.
    /// </summary>
    [SerializeField]                         private bool              isMainClass;
    [SerializeField] [AssertNotNull] private TextMeshProUGUI titleLabel;
    [SerializeField] [AssertNotNull] private Image classIcon;
    [SerializeField] [AssertNotNull] private Image selectedChampionImage;
    [SerializeField] [AssertNotNull] private Image unselectedChampionImage;
    [SerializeField] [AssertNotNull] private GameUISelectableButton     editClassButton;
    [SerializeField] [AssertNotNull] private GameUISelectableButton     swapChampionButton;
    [SerializeField] [AssertNotNull] private GameUISelectableWithNavigation   viewClassSelectable;
    [SerializeField] [AssertNotNull] private ClassCardPreviewTrigger cardPreviewTrigger;
    [SerializeField] [AssertNotNull] private ClassCardPreviewTrigger swapChampionCardPreviewTrigger;
    [SerializeField] [AssertNotNull] private Sprite                randomIconSprite;
    [SerializeField] [AssertNotNull] private GameObject            lockedRoot;

    [Header("External fields from this prefab")]
    [FormerlySerializedAs("cardPreviewTooltip")]
    [SerializeField] private CardsPreviewTooltip externalCardPreviewTooltip;
    [FormerlySerializedAs("zoomButton")]
    [SerializeField] private GameObject externalZoomButton;

    /// <summary>
    /// Decides which control is interactable and returned as the default selectable: the edit
    /// button when editable, the view selectable otherwise.
    /// </summary>
    private bool editable;

    private SaveManager      saveManager;
    private ScreenManager    screenManager;
    private bool             isRailforgedLocked;
    /// <summary>
    /// Non-empty exactly while a preview built by ShowCardPreview is considered open. PointerExit
    /// and opening the card details screen empty it.
    /// </summary>
    private List<CardData> currentlySelectedCards = new List<CardData>();
    /// <summary>
    /// A reused buffer of CardState objects handed to the card details screen. It is cleared before
    /// each fill.
    /// </summary>
    private List<CardState> cardsToPreview = new List<CardState>();

    public ClassData ClassData { get; private set; }
    public int       ChampionIndex { get; private set; }
    public bool IsMainClass => isMainClass;
    
    public IGameUIComponent GetDefaultGameUISelectable()
    {
        return editable ? editClassButton : viewClassSelectable;
    }

    private void Start()
    {
        // The listener stays registered for the component's lifetime and is removed in OnDestroy.
        CoreSignals.InputModeChanged.AddListener(OnInputModeChanged);
    }

    private void OnDestroy()
    {
        CoreSignals.InputModeChanged.RemoveListener(OnInputModeChanged);
    }

    public void Initialize(ClassData classData, int setChampionIndex, bool editable, SaveManager saveManager, ScreenManager screenManager)
    {
        this.saveManager = saveManager;
        this.screenManager = screenManager;
        this.editable = editable;
        editClassButton.interactable = editable;
        // Exactly one of the two controls is interactable at a time.
        viewClassSelectable.interactable = !editable;
        
        // A null class, which the code treats as random, never counts as locked.
        bool classRequiresDlc = classData != null ? classData.GetRequiredDlc() == DLC.Railforged : false;
        bool customClassesAreInstalled = AppManager.PlatformServices.IsDlcInstalled(DLC.Railforged);
        isRailforgedLocked = classRequiresDlc && !customClassesAreInstalled;

        // SetClass runs after this and redraws both portraits from the new class using this index.
        // Any portraits written here from the previous ClassData are therefore replaced.
        SetChampionIndex(setChampionIndex, editable);
        SetClass(classData);
        SetLockedRailforgedDlc();
    }

    public void SetChampionIndex(int index, bool refreshChampionSelector = false)
    {
        // The previous index feeds the unselected portrait. For example, going from 0 to 1 shows
        // portrait 1 as selected and portrait 0 as unselected.
        var prevChampionIndex = ChampionIndex;
        ChampionIndex = index;
        // Whether a preview was open is read before the change. It is then hidden and rebuilt with
        // the new champion's cards.
        bool hasValidPreview = currentlySelectedCards.Count > 0;
        if (hasValidPreview && externalCardPreviewTooltip != null)
        {
            externalCardPreviewTooltip.Hide();
        }

        if (refreshChampionSelector)
        {
            selectedChampionImage.sprite   = ClassData != null ? ClassData.GetChampionPortrait(index) : null;
            unselectedChampionImage.sprite = ClassData != null ? ClassData.GetChampionPortrait(prevChampionIndex) : null;
        }

        if (hasValidPreview) ShowCardPreview();
    }

    public void SetClass(ClassData classData)
    {
        // Before Initialize this is a no-op, and ClassData is not stored.
        if (saveManager == null) return;
        ClassData        = classData;
        // A null class is drawn as empty: blank title, and hidden icon and selected portrait.
        var randomClass = classData == null;

        bool hasValidPreview = currentlySelectedCards.Count > 0;
        if (hasValidPreview && externalCardPreviewTooltip != null)
        {
            externalCardPreviewTooltip.Hide();
        }
        
        titleLabel.SetTextSafe(classData != null ? classData.GetTitle() : String.Empty);
        classIcon.enabled = !randomClass;
        classIcon.sprite  = classData != null ? classData.GetIconLarge() : null;

        selectedChampionImage.gameObject.SetActive(!randomClass);
        selectedChampionImage.sprite   = classData != null ? classData.GetChampionPortrait( ChampionIndex ) : null;
        unselectedChampionImage.gameObject.SetActive(editable);
        // The unselected portrait shows the other champion: index 0 shows 1, and any other index
        // shows 0.
        unselectedChampionImage.sprite = classData != null ? classData.GetChampionPortrait( ChampionIndex == 0 ? 1 : 0 ) : null;
        swapChampionButton.gameObject.SetActive(editable);
        
        if (hasValidPreview) ShowCardPreview();
    }

    public void SetClassRandom()
    {
        // Unlike SetClass, this neither checks saveManager nor touches an open preview. It only
        // swaps in the random title and icon and hides all champion controls.
        ClassData = null;
        titleLabel.SetLocKey(randomTitleKey);
        classIcon.enabled  = true;
        classIcon.sprite   = randomIconSprite;

        swapChampionButton.gameObject.SetActive(false);
        selectedChampionImage.gameObject.SetActive(false);
        unselectedChampionImage.gameObject.SetActive(false);
    }

    public void OnInputModeChanged(InputDeviceType deviceID, InputDeviceType previousdeviceID)
    {
        bool isMouse = deviceID == InputDeviceType.Mouse;
        if (externalZoomButton != null)
        {
            // The zoom hint appears only while a preview holds cards and the input device is not
            // the mouse.
            externalZoomButton.SetActive(currentlySelectedCards.Count > 0 && !isMouse);
        }
    }

    private void SwapChampion()
    {
        // Toggles between champions 0 and 1; any index other than 0 becomes 0.
        int champIndex        = ChampionIndex == 0 ? 1 : 0;
        SetChampionIndex(champIndex, true);
    }

    /// <summary>
    ///     Show visuals and disable selectables if a railforge class is invalid because the player doesn't have the railforge DLC
    /// </summary>
    private void SetLockedRailforgedDlc()
    {
        // Locking disables the portrait Image components but leaves their GameObjects in whatever
        // active state SetClass gave them.
        if (isRailforgedLocked)
        {
            lockedRoot.SetActive(true);
            selectedChampionImage.enabled = false;
            unselectedChampionImage.enabled = false;
            return;
        }
        
        lockedRoot.SetActive(false);
        selectedChampionImage.enabled = true;
        unselectedChampionImage.enabled = true;
    }

    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        // All input is ignored until Initialize has supplied both managers.
        if (saveManager == null || screenManager == null) return false;
        if (editable)
        {
            // The edit and swap buttons are tried first. Input consumed here skips the hover and
            // preview handling below.
            if (editClassButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
            {
                EditButtonTriggeredSignal.Dispatch(this);
                return true;
            }

            if (swapChampionButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
            {
                SwapChampion();
                return true;
            }
        }

        switch (triggeredMappingID)
        {
            case InputManager.Controls.PointerEnter:
            {
                if (externalCardPreviewTooltip)
                {
                    // Only hovers over this slot's own two preview triggers count. A null or other
                    // target breaks out, and the method returns false.
                    if (triggeredUI?.GetUISubComponent<ClassCardPreviewTrigger>() != cardPreviewTrigger
                        && triggeredUI?.GetUISubComponent<ClassCardPreviewTrigger>() != swapChampionCardPreviewTrigger) break;
                    // A locked class shows no preview and leaves the hover unconsumed.
                    if (isRailforgedLocked) return false;
                    
                    ShowCardPreview();
                    if (externalZoomButton != null)
                    {
                        externalZoomButton.SetActive(currentlySelectedCards.Count > 0 && InputManager.Inst.currentInputDeviceMode != InputDeviceType.Mouse);
                    }

                    if (editable)
                    {
                        // Editable slots play the normal highlight sound; view-only slots play the
                        // light one.
                        SoundManager.PlaySfxSignal.Dispatch("UI_HighlightNormal");
                    }
                    else
                    {
                        SoundManager.PlaySfxSignal.Dispatch("UI_HighlightLight");
                    }
                    return true;
                }
                break;
            }
            case InputManager.Controls.PointerExit:
            {
                if (triggeredUI?.GetUISubComponent<ClassCardPreviewTrigger>() != cardPreviewTrigger
                    && triggeredUI?.GetUISubComponent<ClassCardPreviewTrigger>() != swapChampionCardPreviewTrigger) break;
                
                if (externalZoomButton) externalZoomButton.SetActive(false);

                if (externalCardPreviewTooltip != null)
                {
                    externalCardPreviewTooltip.Hide();
                }

                // Emptying the list marks the preview closed, so a later SetClass or
                // SetChampionIndex will not reopen it.
                currentlySelectedCards.Clear();
                return true;
            }
            case InputManager.Controls.ShowCardPreview:
            {
                // The card details screen opens only in view mode, and only while a hover preview
                // holds cards.
                if (!editable)
                {
                    if (currentlySelectedCards.Count > 0)
                    {
                        cardsToPreview.Clear();
                        foreach (var cardData in currentlySelectedCards)
                        {
                            // Each card is looked up again by asset key in the game data, and
                            // cards not found are skipped. cardsToPreview can therefore hold fewer
                            // entries than currentlySelectedCards.
                            var cardDataRef = saveManager.GetAllGameData().FindCardDataByName(cardData.GetAssetKey());
                            if (!cardDataRef) continue;

                            var state = new CardState(cardDataRef, saveManager, true);
                            cardsToPreview.Add(state);
                        }
                        
                        // The callback runs once the screen is shown. It clears the selection and
                        // hides the tooltip only when the screen is a CardDetailsScreen.
                        screenManager.ShowScreen(ScreenName.CardDetails, screen =>
                        {
                            if (screen is CardDetailsScreen cScreen)
                            {
                                cScreen.ShowCards(cardsToPreview);
                                currentlySelectedCards.Clear();
                                if (externalCardPreviewTooltip != null)
                                {
                                    externalCardPreviewTooltip.Hide();
                                }
                            }
                        });
                        return true;
                    }
                }

                break;
            }

            case InputManager.Controls.AccessHud:
            {
                // AccessHud also swaps the champion while the edit button is selected. This path
                // sits outside the editable check above.
                if (editClassButton.IsCurrentlySelected())
                {
                    SwapChampion();
                    return true;
                }

                break;
            }
        }

        return false;
    }
    
    /// <summary>
    /// Only the tooltip is hidden; currentlySelectedCards is kept. A later SetClass or
    /// SetChampionIndex will therefore show the preview again.
    /// </summary>
    public void HideCardPreview()
    {
        if (externalCardPreviewTooltip != null)
        {
            externalCardPreviewTooltip.Hide();
        }
    }

    private void ShowCardPreview()
    {
        // The list is rebuilt from scratch. With no class or no saveManager it stays empty, which
        // marks the preview closed.
        currentlySelectedCards.Clear();
        if (ClassData != null && saveManager != null)
        {
            var championData = ClassData.GetChampionData(ChampionIndex);
            
            if (isMainClass)
            {
                // A main class previews two cards (champion card, then starter card); a sub-class
                // previews only the starter card.
                currentlySelectedCards.Add(championData.championCardData);
            }

            currentlySelectedCards.Add(championData.starterCardData);
            
            if (externalCardPreviewTooltip != null)
            {
                // This slot's RectTransform is passed to the tooltip along with the cards.
                externalCardPreviewTooltip.Show(currentlySelectedCards, saveManager, rt);
            }
        }
    }
}
