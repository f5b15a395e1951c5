/*
 * A button that opens a list of SettableLabel entries built under dropdownList and shows the
 * chosen value in one or two labels. The open flag mirrors whether dropdownList is active, and
 * every change goes through Close or the private Toggle so the two stay in step. ApplyScreenInput
 * handles screen input, TryClose closes the list on outside clicks, and choosing an entry
 * dispatches optionChosenSignal with its index and text.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace LansaLix
{

    public class GameUISelectableDropdown : GameUISelectableButton
    {
        [SerializeField]
        private GameObject dropdownList;

        [SerializeField]
        private TMP_Text valueLabel;

        [SerializeField]
        private TMP_Text valueActiveLabel;

        public Signal<int, /*value:*/string> optionChosenSignal = new Signal<int, string>();

        private bool open;
        private List<SettableLabel> entries;

        protected override void Start()
        {
            base.Start();
            // The active label starts hidden and the list starts closed, since open is false until
            // toggled.
            SetLabelActive(false);

            RefreshListVisibility();
        }

        protected override void DoStateTransition(SelectionState state, bool instant)
        {
            // Becoming non-interactable closes the list, so it cannot stay open on a disabled
            // dropdown.
            base.DoStateTransition(state, instant);

            if(!IsInteractable())
            {
                Close();
            }
        }

        public void SetOptions(List<string> values)
        {
            // entries is replaced by whatever PopulateViewList returns for the new values; the
            // shown value labels are not changed.
            entries = GameObjectUtil.PopulateViewList<string, SettableLabel>(dropdownList.transform, values);
        }

        public void SetOptions(List<TextInLanguage> values)
        {
            entries = GameObjectUtil.PopulateViewList<TextInLanguage, SettableLabel>(dropdownList.transform, values);
        }

        public void SetValue(string content)
        {
            SetValue(new TextInLanguage(content));
        }

        public virtual void SetValue(TextInLanguage content)
        {
            valueLabel.SetOverrideLanguage(content.language);
            valueLabel.SetTextOrLocKey(content.text);

            if (valueActiveLabel != null)
            {
                valueActiveLabel.SetOverrideLanguage(content.language);
                valueActiveLabel.SetTextOrLocKey(content.text);
            }
        }

        public void SetLabelActive(bool active)
        {
            // With a second label the two are swapped so that only one shows; without it the plain
            // label always stays visible.
            if (valueActiveLabel != null)
            {
                valueLabel.gameObject.SetActive(!active);  
                valueActiveLabel.gameObject.SetActive(active);
            }
            else
            {
                valueLabel.gameObject.SetActive(true);  
            }
        }

        public void SetIndex(int index)
        {
            // Out-of-range indexes are ignored, and setting the value this way does not dispatch
            // optionChosenSignal.
            if (entries.HasIndex(index))
            {
                SetValue(entries[index].content);
            }
        }


        public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
        {
            // The checks run in order and the first match wins. Triggering the dropdown itself
            // flips the list open or closed, and a close input closes an open list. An unheld
            // Submit on an entry picks it, and a click while open closes the list.
            if (TryTrigger(mapping, triggeredUI, triggeredMappingID))
            {
                Toggle();
                return true;
            }
            else if (open && InputHelper.IsCloseInput(triggeredMappingID))
            {
                Close();
                return true;
            }

            if(triggeredMappingID == InputManager.Controls.Submit && triggeredUI != null &&
               open && entries != null &&
               mapping.IsNotHeld())
            {
                SettableLabel option = triggeredUI.component.GetComponent<SettableLabel>();
                if(option != null)
                {
                    SoundManager.PlayButtonActivatedSfxSignal.Dispatch(triggeredUI);

                    SetValue(option.content);
                    // IndexOf gives -1 if the chosen label is not in the current entries list.
                    optionChosenSignal.Dispatch(entries.IndexOf(option), option.content.text);
                    Close();

                    return true;
                }
            }

            if(mapping.IsID(InputManager.Controls.Clicked))
            {
                //if open and we clicked, close
                if(open)
                {
                    Close();
                    return true;
                }
            }

            return false;
        }

        public bool TryClose(CoreInputControlMapping mapping, IGameUIComponent triggeredUI)
        {
            if(open)
            {
                InputManager.Controls mappingID = (InputManager.Controls)mapping.GetID();
                if(InputHelper.IsCloseInput(mappingID))
                {
                    Close();
                    return true;
                }
                else if(mappingID == InputManager.Controls.Clicked)
                {
                    bool isDropDown = triggeredUI != null && triggeredUI.IsGameUIComponent(this);
                    bool isEntry = triggeredUI != null && triggeredUI.component.GetComponent<SettableLabel>() != null;
                    // Clicks on the dropdown or on one of its entries are left for
                    // ApplyScreenInput; any other click closes the list.
                    if(!isDropDown && !isEntry)
                    {
                        Close();
                        return true;
                    }
                }

            }
            return false;
        }

        public void Close()
        {
            open = false;
            RefreshListVisibility();
        }

        private void Toggle()
        {
            open = !open;
            RefreshListVisibility();
        }

        private void RefreshListVisibility()
        {
            dropdownList.SetActive(open);
        }
    }
}
