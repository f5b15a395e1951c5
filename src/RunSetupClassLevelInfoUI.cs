/*
 * Shows one run-setup slot, main or sub depending on isMainClass: either a chosen class with a
 * champion portrait and a starter-card preview, or a random option with its own title and icon.
 * Initialize must run first, because it stores the SaveManager and ScreenManager that SetClass and
 * ApplyScreenInput depend on; it then applies the class or the random id and refreshes the
 * preview. ClassData, RandomId, ChampionIndex and IsRandom hold the slot's current state, and
 * RunSetupCovenantInfoUI reads them. Input raises EditButtonTriggeredSignal from the edit button.
 * The swap button or the AccessHud input toggles between champion 0 and 1 when the target is
 * unlocked, and pointer enter and exit on preview elements drive an external description label and
 * tooltip.
 */
using System.Collections.Generic;
using DG.Tweening;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

public sealed class RunSetupClassLevelInfoUI : MonoBehaviour
{
    [SerializeField, AssertNotNull] RectTransform                               rt;
    [SerializeField, AssertNotNull] TextMeshProUGUI                             titleLabel;
    [SerializeField, AssertNotNull] GameObject                                  classIconRoot;
    [SerializeField, AssertNotNull] Image                                       classIcon;
    [SerializeField, AssertNotNull] Image                                       selectedChampionImage;
    /// <summary>
    /// Resized with (0, 0) for a real class and (1, 0) for a random option.
    /// </summary>
    [SerializeField, AssertNotNull] TransformResizer                            championsTransformResizer;
    [SerializeField] bool                                                       isMainClass;
    [SerializeField, AssertNotNull] GameUISelectableButton                      editClassButton;
    [SerializeField, AssertNotNull] GameUISelectableButton                      swapChampionButton;
    [SerializeField] GameUISelectableButton                                     cardPreviewTooltipInteractable;
    [SerializeField, AssertNotNull] ClassCardPreviewTrigger                     cardPreviewTrigger;
    [SerializeField] GameObject                                                 cardPreviewRandomContainer;
    [SerializeField, AssertNotNull] ClassCardPreviewTrigger                     swapChampionCardPreviewTrigger;
    [SerializeField, AssertNotNull] Sprite                                      randomIconSprite;
    [SerializeField, LocalizedTextKey] string                                randomTitleKey = string.Empty;
    [SerializeField, LocalizedTextKey] string                                randomLegacyEraTitleKey;
    [SerializeField, LocalizedTextKey] string                                randomYoungEraTitleKey;
    /// <summary>
    /// These two live outside this prefab. ShowCardPreview fills and hides the tooltip, and
    /// hovering a preview trigger writes the class description into the label.
    /// </summary>
    [Header("External fields from this prefab")]
    [SerializeField, FormerlySerializedAs("cardPreviewTooltip")] CardsPreviewTooltip externalCardPreviewTooltip;
    [SerializeField, FormerlySerializedAs("clanDescriptionLabel")] TextMeshProUGUI              externalClanDescriptionLabel;

    /// <summary>
    /// Both signals pass this instance, so a listener shared by the main and sub slots can tell
    /// which one fired.
    /// </summary>
    public readonly Signal<RunSetupClassLevelInfoUI>    EditButtonTriggeredSignal                       = new Signal<RunSetupClassLevelInfoUI>();
    public readonly Signal<RunSetupClassLevelInfoUI>    ChampionSwapSelectedSignal         = new Signal<RunSetupClassLevelInfoUI>();

    
    /// <summary>
    /// Reused buffers. GetCardsForCardDetails returns the same list object every time, so a
    /// caller's list changes on the next call.
    /// </summary>
    List<CardData>                                              cardDetailCards                         = new List<CardData>();
    List<CardData>                                              cardPreviewCards                        = new List<CardData>();
    
    //Public
    public bool                                                 IsMainClass                             => isMainClass;
    public GameUISelectableButton                               CardPreviewTooltipInteractable          => cardPreviewTooltipInteractable;
    public ClassData                                            ClassData                               { get; private set; }
    public string                                               RandomId                                { get; private set; } = "";
    /// <summary>
    /// For example, after SetClass(null, ...) RandomId is "" and ClassData is null, so the slot
    /// counts as random.
    /// </summary>
    public bool                                                 IsRandom                                => !string.IsNullOrEmpty(RandomId) || ClassData == null;
    /// <summary>
    /// Stored by SetClass only; nothing else in this class reads it.
    /// </summary>
    public int                                                  Level                                   { get; private set; }
    public int                                                  ChampionIndex                           { get; private set; }


    /// <summary>
    /// Null until Initialize. While null, SetClass does nothing and ApplyScreenInput returns false.
    /// </summary>
    SaveManager    saveManager;
    ScreenManager  screenManager;
    
    public void Initialize(ClassData classData, string randomId, int setChampionIndex, int setLevel, SaveManager setSaveManager, ScreenManager setScreenManager)
    {
        saveManager = setSaveManager;
        screenManager = setScreenManager;

        editClassButton.interactable = true;
        
        if (classData == null)
        {
            SetClassRandom(randomId);
        }
        else
        {
            SetClass(classData, setLevel, setChampionIndex);
        }

        // Runs after the class or random id is applied, because it reads IsRandom and
        // ChampionIndex.
        ShowCardPreview();
    }

    /// <summary>
    /// Updates the portrait and notifies listeners but does not refresh the card preview; the
    /// swap-button path calls ShowCardPreview itself.
    /// </summary>
    void SetChampionIndex(int newIndex)
    {
        ChampionIndex = newIndex;

        selectedChampionImage.sprite = ClassData != null ? ClassData.GetChampionPortrait(newIndex) : null;

        ChampionSwapSelectedSignal.Dispatch(this);
    }

    public void SetClass(ClassData classData, int setLevel, int championIndex)
    {
        // Before Initialize the call leaves all previous state untouched.
        if (saveManager == null)
        {
            return;
        }

        //Important to store states first since then our show/hide calls of the UI won't loop into an error state
        ClassData = classData;
        // Clearing RandomId makes IsRandom depend only on ClassData.
        RandomId = "";
        Level = setLevel;
        ChampionIndex = championIndex;

        var isRandomClass = classData == null;
        // Index 1 is the second champion. If it is locked, the index falls back to 0 and the swap
        // button is hidden; for example, a saved index of 1 on such a class shows champion 0.
        var unlockSwap = saveManager.IsChampionUnlockedWhenStartingRun(classData, 1);
        if (!unlockSwap)
        {
            //If the second champion is locked, set back to 0 as a fallback
            ChampionIndex = 0;
        }

        TextMeshProHelper.SetLocKey(titleLabel, classData != null ? classData.GetTitleKey() : string.Empty);
        classIconRoot.SetActive(!isRandomClass);
        classIcon.sprite = classData != null ? classData.GetIconLarge() : null;
        selectedChampionImage.gameObject.SetActive(!isRandomClass);
        selectedChampionImage.sprite = classData != null ? classData.GetChampionPortrait(ChampionIndex) : null;
        // Passes (0, 0) here, where random mode passes (1, 0).
        championsTransformResizer.ApplyDimensions(0, 0, Ease.Unset);
        swapChampionButton.gameObject.SetActive(unlockSwap);
    }
    
    /// <summary>
    /// Leaves Level and ChampionIndex as they were. It reuses the champion image to show the random
    /// icon and picks the title by era id.
    /// </summary>
    public void SetClassRandom(string setRandomId)
    {
        //Then set random
        ClassData = null;
        RandomId = setRandomId;

        var randomKey = randomTitleKey;
        if (RandomId == "randomLegacyEra")
        {
            randomKey = randomLegacyEraTitleKey;
        }
        else if (RandomId == "randomYoungEra")
        {
            randomKey = randomYoungEraTitleKey;
        }
        TextMeshProHelper.SetLocKey(titleLabel, randomKey);
        classIconRoot.SetActive(false);

        //We no longer show champion, so even if we allow it in the future, it will not show with random
        swapChampionButton.gameObject.SetActive(false);
        selectedChampionImage.sprite = randomIconSprite;
        championsTransformResizer.ApplyDimensions(1, 0, Ease.Unset);
    }
    public bool IsSwapChampionButtonActive()
    {
        return swapChampionButton.gameObject.activeSelf;
    }
    
    /// <summary>
    /// Builds the detail list in a fixed order. For a main class with showChampFirst true it is
    /// [champion, starter]; with false, [starter, champion]. A sub class gets only [starter]. The
    /// list is empty with no class, no champion data, or before Initialize.
    /// </summary>
    public List<CardData> GetCardsForCardDetails(bool showChampFirst)
    {
        cardDetailCards.Clear();
        
        var championData = ClassData != null ? ClassData.GetChampionData(ChampionIndex) : null;

        if (championData != null && saveManager != null)
        {
            if (isMainClass)
            {
                cardDetailCards.Add(championData.championCardData);
            }
            
            //Starter rules
            if (!showChampFirst)
            {
                cardDetailCards.Insert(0, championData.starterCardData);
            }
            else
            {
                cardDetailCards.Add(championData.starterCardData);
            }
        }

        return cardDetailCards;
    }


    /// <summary>
    /// A random slot shows its placeholder container and hides the tooltip. Otherwise the tooltip
    /// shows the current champion's starter card, anchored to rt.
    /// </summary>
    public void ShowCardPreview()
    {
        cardPreviewCards.Clear();

        if (IsRandom)
        {
            cardPreviewRandomContainer.SetActive(true);                        
            HideCardPreview();
            return;
        }

        cardPreviewRandomContainer.SetActive(false);

        var championData = ClassData != null ? ClassData.GetChampionData(ChampionIndex) : null;
        
        if (championData != null && saveManager != null)
        {            
            cardPreviewCards.Add(championData.starterCardData);
            
            
            externalCardPreviewTooltip.Show(cardPreviewCards, saveManager, rt);
        }
        else
        {
            HideCardPreview();
        }
    }


    public void HideCardPreview()
    {
        externalCardPreviewTooltip.Hide();
    }

    /// <summary>
    /// Checks run in order: the edit button, then the swap button, then pointer and AccessHud
    /// cases. A false result leaves the input unhandled.
    /// </summary>
    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (saveManager == null || screenManager == null)
        {
            return false;
        }

        if (!gameObject.activeSelf)
        {
            return false;
        }
        
        if (editClassButton.TryTrigger(mapping, triggeredUI, triggeredMappingID, false, false))
        {
            EditButtonTriggeredSignal.Dispatch(this);
            return true;
        }
        
        if (swapChampionButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            // Toggles between 0 and 1; for example, 1 becomes 0. A locked target still consumes
            // the input but changes nothing.
            int newIndex = ChampionIndex == 0 ? 1 : 0;
            bool championUnlocked = saveManager.IsChampionUnlockedWhenStartingRun(ClassData, newIndex);
            
            if (championUnlocked)
            {
                SetChampionIndex(newIndex);                
                ShowCardPreview();
            }
            return true;
        }

        switch (triggeredMappingID)
        {
            case InputManager.Controls.PointerEnter:
                // Unity's bool check on the tooltip: false when it is unassigned or destroyed.
                if (externalCardPreviewTooltip)
                {
                    // Hovering either preview trigger shows the class description for a main slot
                    // or the subclass description for a sub slot. A random slot gets an empty key.
                    if (triggeredUI?.GetUISubComponent<ClassCardPreviewTrigger>() == cardPreviewTrigger || triggeredUI?.GetUISubComponent<ClassCardPreviewTrigger>() == swapChampionCardPreviewTrigger)
                    {
                        var descKey = ClassData != null ? (isMainClass ? ClassData.GetDescriptionKey() : ClassData.GetSubclassDescriptionKey()) : string.Empty;
                        TextMeshProHelper.SetLocKey(externalClanDescriptionLabel, descKey);                                                
                        //Return so that we don't hide
                        return true;
                    }
                    else if (triggeredUI != null && triggeredUI.IsGameUIComponent(cardPreviewTooltipInteractable))
                    {
                        // Tooltips open only when the tooltip has detail UIs. Otherwise control
                        // falls through to the final false.
                        if (externalCardPreviewTooltip.HasRewardDetailsUIs)
                        {
                            externalCardPreviewTooltip.ShowTooltips();
                            InputManager.cursorStyleRequest.Dispatch(InputManager.CursorStyle.Examine);
                            return true;
                        }                                     
                    }
                }                
                break;

            case InputManager.Controls.PointerExit:
                // Leaving a preview trigger is consumed so the description stays. Leaving the
                // tooltip interactable hides its tooltips and restores the default cursor.
                if (triggeredUI?.GetUISubComponent<ClassCardPreviewTrigger>() == cardPreviewTrigger || triggeredUI?.GetUISubComponent<ClassCardPreviewTrigger>() == swapChampionCardPreviewTrigger)
                {
                    //Return so that we don't hide
                    return true;
                }
                
                else if (triggeredUI != null && triggeredUI.IsGameUIComponent(cardPreviewTooltipInteractable))
                {
                    
                    if (externalCardPreviewTooltip)
                    {
                        externalCardPreviewTooltip.HideTooltips();
                        InputManager.cursorStyleRequest.Dispatch(InputManager.CursorStyle.Default);
                        return true;
                    }                                     
                }
                break;
            // Only acts while the edit button is selected. Unlike the swap button, this path does
            // not refresh the card preview, and a locked champion falls through to false.
            case InputManager.Controls.AccessHud:
                // Right trigger
                if (editClassButton.IsCurrentlySelected())
                {
                    //This is an odd way of cycling back and forth, but it's following the general pattern...
                    int championIndex = ChampionIndex == 0 ? 1 : 0;
                    if (saveManager.IsChampionUnlockedWhenStartingRun(ClassData, championIndex) )
                    {
                        SetChampionIndex(championIndex);
                        return true;
                    }
                    
                }
                break;
            default:
                //Do nothing
                break;
        }

        return false;
    }
}
