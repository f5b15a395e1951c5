/*
 * Runs a popup where the player picks a clan for either the main or the sub slot of a run. Open
 * fills the icon layout with the given classes, subscribes to its selection and hover signals,
 * shows the details of the current choice, sets the button the navigation layer focuses by
 * default, and activates the dialog. Hovering an option only refreshes the name and description
 * labels. Choosing one refreshes them, dispatches ClanOptionsSelected with the slot flag, and
 * closes. Closing hides the dialog and removes the two listeners that Open added, so each Open is
 * expected to be paired with a Close.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;

public sealed class RunSetupClanSelectionUI : MonoBehaviour
{
    [SerializeField, AssertNotNull] ScreenDialog                                        dialog;
    [SerializeField, AssertNotNull] PopupNavigationLayer                                layer;
    [SerializeField, AssertNotNull] TextMeshProUGUI                                     clanDescriptionLabel;
    [SerializeField, AssertNotNull] TextMeshProUGUI                                     clanNameLabel;
    [SerializeField, AssertNotNull] RunSetupClanSelectionLayoutUI                       classSelectionIconItem;
    /// <summary>
    /// These six keys are chosen in SetClanState by slot and by random id; the LegacyEra and
    /// YoungEra pairs replace the plain pair only for their own ids.
    /// </summary>
    [SerializeField, LocalizedTextKey] string                                        randomExplanationMainClassKey = string.Empty;
    [SerializeField, LocalizedTextKey] string                                        randomExplanationSublassKey = string.Empty;
    [SerializeField, LocalizedTextKey] string                                        randomExplanationLegacyEraMainClassKey = string.Empty;
    [SerializeField, LocalizedTextKey] string                                        randomExplanationLegacyEraSublassKey = string.Empty;
    [SerializeField, LocalizedTextKey] string                                        randomExplanationYoungEraMainClassKey = string.Empty;
    [SerializeField, LocalizedTextKey] string                                        randomExplanationYoungEraSublassKey = string.Empty;
    [SerializeField, LocalizedTextKey] string                                        randomTitleKey = string.Empty;

    /// <summary>
    /// Set on each Open; picks the main or sub set of explanation keys and is sent with
    /// ClanOptionsSelected so the listener knows which slot the choice is for.
    /// </summary>
    bool                                                                                    isMainClass;

    /// <summary>
    /// Dispatched once per confirmed choice, just before the dialog closes, with the slot flag and
    /// the layout's current option.
    /// </summary>
    public Signal<bool, RunSetupClanSelectionLayoutUI.ClanOptionData>   ClanOptionsSelected { get; } = new Signal<bool, RunSetupClanSelectionLayoutUI.ClanOptionData>();

    public bool                                  IsOpen                => dialog.Active;
    

    /// <summary>
    /// A null selectedClassData means a random option is the current choice, and randomId names
    /// that option.
    /// </summary>
    public void Open(ClassData selectedClassData, string randomId, bool setIsMainClass, IReadOnlyList<ClassData> classDatas, SaveManager saveManager)
    {
        isMainClass = setIsMainClass;

        classSelectionIconItem.SetAvailableClans(classDatas, saveManager);
        // These subscriptions stay in place until Close removes them.
        classSelectionIconItem.ClanSelectedSignal.AddListener(HandleClanSelected);
        classSelectionIconItem.PointerEnterSignal.AddListener(HandlePointerEnter);  
        // Picks the current entry by class id, or by randomId when no class is given.
        classSelectionIconItem.SetSelectedClan(selectedClassData != null ? selectedClassData.GetID() : randomId);

        //Pass set a Selected Clan into list so that the Clan Panel initially loads details about the current selected state

        var classIsLocked = !saveManager.IsUnlockedAndAvailableWhenStartingRun(selectedClassData);        
        // Sets the labels straight from the incoming choice so the panel shows details before any
        // hover. With no class the option id is "random", which neither era check in SetClanState
        // matches.
        SetClanState(new RunSetupClanSelectionLayoutUI.ClanOptionData(selectedClassData, classIsLocked, selectedClassData != null ? string.Empty : "random"));

        var classIcons = classSelectionIconItem.ClassIcons;
        // The position found in classDatas is used directly as an index into classIcons.
        int index = classDatas.IndexOf(selectedClassData);
        // When the class is not in the list, for example because it is null for a random choice,
        // the icon whose option randomId matches is searched for instead.
        if (index == -1)
        {
            foreach (var item in classIcons)
            {
                if (item.ClassOptionData?.randomId == randomId)
                {
                    index = classIcons.IndexOf(item);
                    break;
                }
            }

            if (index == -1)
            {
                // Falls back to the last icon. For example, with 5 icons and no match the index is
                // 4; with no icons it stays -1, which the range check below rejects.
                index = classIcons.Count - 1;
            }
        }

        // Also rejects a classDatas index that is past the end of classIcons.
        if (index >= 0 && index < classIcons.Count)
        {
            layer.SetDefaultGameSelectable(classIcons[index].Button);
        }

        // Activated last, after the labels and the default selectable are in place.
        dialog.SetActive(true, gameObject);
    }


    void Close()
    {
        dialog.SetActive(false, gameObject);

        // Without these removals, a later Open would add a second pair of listeners.
        classSelectionIconItem.ClanSelectedSignal.RemoveListener(HandleClanSelected);
        classSelectionIconItem.PointerEnterSignal.RemoveListener(HandlePointerEnter);
    }


    /// <summary>
    /// Null choices are ignored. The previous option is not read.
    /// </summary>
    void HandleClanSelected(RunSetupClanSelectionLayoutUI.ClanOptionData newClanOptionData, RunSetupClanSelectionLayoutUI.ClanOptionData previousClanOptionData)
    {
        if (newClanOptionData != null)
        {
            SetClanState(newClanOptionData);

            // Sends the layout's CurrentClanOptionData rather than the argument. Dispatching
            // before Close means the listeners are still attached while the handlers run.
            ClanOptionsSelected.Dispatch(isMainClass, classSelectionIconItem.CurrentClanOptionData);
            Close();
        }
    }

    /// <summary>
    /// Hover only changes the labels; nothing is selected or dispatched.
    /// </summary>
    void HandlePointerEnter(RunSetupClanSelectionLayoutUI.ClanOptionData clanOptionData)
    {
        if (clanOptionData != null)
        {
            SetClanState(clanOptionData);
        }
    }

    //Set Clan Details
    void SetClanState(RunSetupClanSelectionLayoutUI.ClanOptionData clanOptionData)
    {
        // Three cases. A random option gets an explanation by slot and era, plus the random title.
        // An unlocked class gets its own title and description. Anything else, including a locked
        // class, clears both labels.
        if (clanOptionData.IsRandom)
        {
            var explanationTypeKey = isMainClass ? randomExplanationMainClassKey : randomExplanationSublassKey;
            // For example, randomId "randomYoungEra" with isMainClass false resolves to
            // randomExplanationYoungEraSublassKey.
            if (clanOptionData.randomId == "randomLegacyEra")
            {
                explanationTypeKey = isMainClass ? randomExplanationLegacyEraMainClassKey : randomExplanationLegacyEraSublassKey;
            }
            else if(clanOptionData.randomId == "randomYoungEra")
            {
                explanationTypeKey = isMainClass ? randomExplanationYoungEraMainClassKey : randomExplanationYoungEraSublassKey;

            }

            TextMeshProHelper.SetLocKey(clanDescriptionLabel, explanationTypeKey);
            TextMeshProHelper.SetLocKey(clanNameLabel, randomTitleKey);
        }
        else if (clanOptionData.clanData != null && !clanOptionData.isLocked)
        {
            TextMeshProHelper.SetLocKey(clanDescriptionLabel, clanOptionData.clanData.GetDescriptionKey());
            TextMeshProHelper.SetLocKey(clanNameLabel, clanOptionData.clanData.GetTitleKey());
        }
        else
        {
            //By setting to empty when unavailable, we can automatically remove UI
            TextMeshProHelper.SetTextSafe(clanDescriptionLabel, string.Empty);
            TextMeshProHelper.SetTextSafe(clanNameLabel, string.Empty);
        }
    }

    /// <summary>
    /// Returns false only while the object is inactive. Otherwise the child layout gets the input
    /// first, and every input is reported as handled, even one that matches nothing.
    /// </summary>
    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (!gameObject.activeSelf)
        {
            return false;
        }

        //If a child layout is found, exit early
        if (classSelectionIconItem.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }

        bool isCancelInput = InputHelper.IsCloseInput(triggeredMappingID);
        // A click counts as outside when it hit no UI component.
        bool isClickOutside = triggeredUI == null && InputHelper.IsClickInput(triggeredMappingID, mapping);
        if (isCancelInput || isClickOutside)
        {
            // The cancel sound is requested before the dialog closes.
            SoundManager.PlaySfxSignal.Dispatch("UI_Cancel");
            Close();
            return true;
        }

        return true;
    }
}
