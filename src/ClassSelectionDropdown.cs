/*
 * A popup listing one ClassInfoButtonUI per available class. Initialize builds the buttons once
 * from the class list. Show opens the popup for either the main or the sub-class slot and marks
 * that slot's current class as chosen. While the popup is active, ApplyScreenInput handles close
 * input, clicks and hovers. Picking an unlocked class dispatches classChosenSignal and closes the
 * popup; hovering updates the title and description labels.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// choose one of the available heroes available under class/hero choosing UI. (railforged)
/// </summary>
public class ClassSelectionDropdown : GameUISelectable
{
    public Signal<ClassData> classChosenSignal { get; } = new Signal<ClassData>();
    [SerializeField] private LayoutGroup optionsRoot;
    [SerializeField] private GameUISelectableButton scrimButton;
    [SerializeField] private TextMeshProUGUI classTitleLabel;
    [SerializeField] private TextMeshProUGUI classDescriptionLabel;

    private List<ClassInfoButtonUI> classButtons;

    public void Initialize(IReadOnlyList<ClassData> classes)
    {
        // Show iterates this list, so Initialize has to run before the first Show.
        classButtons = GameObjectUtil.PopulateViewList<ClassData, ClassInfoButtonUI>(optionsRoot, classes);
    }
    
    public void Show(bool forMainClass, ClassData mainClass, ClassData subClass)
    {
        gameObject.SetActive(true);

        foreach (var button in classButtons)
        {
            // isSubClass is set before SetChosen, so Refresh has already run with the new flag.
            button.isSubClass = !forMainClass;
            // Marks as chosen only the button bound to the slot's current class: the main class
            // when forMainClass is true, otherwise the sub-class.
            button.SetChosen(button.classData == (forMainClass ? mainClass : subClass));
        }

        if (forMainClass)
        {
            SetClassTitleAndDescription(mainClass != null ? mainClass : null);
        }
        else
        {
            SetClassTitleAndDescription(subClass != null ? subClass : null);
        }
    }

    public void Close()
    {
        gameObject.SetActive(false);
    }

    public void SetClassTitleAndDescription(ClassData classData)
    {
        // A null class blanks both labels instead of looking up keys.
        if (classData == null)
        {
            classTitleLabel.SetTextSafe(String.Empty);
            classDescriptionLabel.SetTextSafe(String.Empty);
            return;
        }

        classTitleLabel.SetLocKey(classData.GetTitleKey());
        classDescriptionLabel.SetLocKey(classData.GetDescriptionKey());
    }
    
    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        // An inactive popup returns false and leaves input to other handlers.
        if (!isActiveAndEnabled) return false;

        if (InputHelper.IsCloseInput(triggeredMappingID))
        {
            Close();
            return true;
        }
        
        if (InputHelper.IsClickInput(triggeredMappingID, mapping))
        {
            // A click is resolved to the ClassInfoButtonUI on the triggered component, if there is
            // one.
            var classButton = triggeredUI?.component.GetComponent<ClassInfoButtonUI>();
            if (classButton != null)
            {
                // This repeats the lock rule from ClassInfoButtonUI.Set. A locked class returns
                // false, so the click is unconsumed and the popup stays open.
                bool classRequiresDlc = classButton.classData.GetRequiredDlc() == DLC.Railforged;
                bool customClassesAreInstalled = AppManager.PlatformServices.IsDlcInstalled(DLC.Railforged);
                bool isClassLocked = classRequiresDlc && !customClassesAreInstalled;
                
                if (isClassLocked)
                {
                    return false;
                }
                
                SoundManager.PlaySfxSignal.Dispatch("UI_Click");
                classChosenSignal.Dispatch(classButton.classData);
                Close();
                return true;
            }

            if (scrimButton != null)
            {
                // A click on the scrim, or a click with no UI target, closes the popup.
                if (triggeredUI == null || triggeredUI.IsGameUIComponent(scrimButton))
                {
                    Close();
                    return true;
                }
            }
        }

        if (triggeredMappingID == InputManager.Controls.PointerEnter)
        {
            var classButton = triggeredUI?.component.GetComponent<ClassInfoButtonUI>();
            if (classButton != null)
            {
                if (classDescriptionLabel != null)
                {
                    // Hovering a class previews its title and description before it is picked. The
                    // update is guarded only on the description label.
                    SetClassTitleAndDescription(classButton.classData);
                }

                return true;
            }
        }

        // Any other input while the popup is active is reported as handled, so the popup swallows
        // it.
        return true;
    }
}
