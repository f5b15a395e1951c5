/*
 * Tracks at most one hovered draftable UI element, driven by pointer-enter and pointer-exit
 * mappings. On enter, it clears any earlier focus and stores the new element. For a card, it also
 * focuses the card in the card layout group and asks for the examine cursor. The element is
 * enlarged when the large UI scale preference is on, unless it is listed as ignorable or the
 * component opts out. Exit or ResetFocusedUI undoes these steps.
 */
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

public class TooltipHoverComponent : MonoBehaviour
{
    [SerializeField]
    private List<Transform> ignorableElements = new List<Transform>();

    [SerializeField]
    private LayoutGroupReplacementElement cardLayoutGroup;

    [SerializeField]
    private bool ignoreLargeUIScale;

    private IDraftableUI focusedUI;

    public void EnableCardLayoutGroup()
    {
        GameObjectUtil.OrNull(cardLayoutGroup)?.EnableLayoutGroup();
    }

    public void ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        switch ((InputManager.Controls)mapping.GetID())
        {
            case InputManager.Controls.PointerEnter:
                IDraftableUI draftableUI = triggeredUI?.GetUISubComponent<IDraftableUI>();
                if (draftableUI != null)
                {
                    SetFocusedUI(draftableUI);
                }
                break;
            case InputManager.Controls.PointerExit:
                // Any draftable element's exit clears whatever is currently focused, whether or
                // not it is the element stored in focusedUI.
                if (triggeredUI?.GetUISubComponent<IDraftableUI>() != null)
                {
                    ResetFocusedUI();
                }
                break;
            default:
                break;
        }
    }

    private void SetFocusedUI(IDraftableUI ui)
    {
        // Re-entering the same element returns early, so focus, cursor and scale are not applied a
        // second time.
        if (ui == focusedUI)
        {
            return;
        }
        // Clearing first restores the previous element's scale and cursor before the new element
        // takes over.
        ResetFocusedUI();
        if (ui != null)
        {
            focusedUI = ui;
            if (ui is CardUI cui)
            {
                UIScreen.FocusCardInLayoutGroup(cui, cardLayoutGroup, CardTooltipContainer.LoreTooltipSetting.Preferences, false, true);
                InputManager.cursorStyleRequest.Dispatch(InputManager.CursorStyle.Examine);
            }
            // Enlarging to 1.2 needs all three conditions: the content is not ignorable,
            // ignoreLargeUIScale is false and the preference is on.
            if (!ignorableElements.Contains(ui.contentTransform) && !ignoreLargeUIScale && PreferencesManager.Instance.UseLargeUIScale())
            {
                ui.contentTransform.SetScale(1.2f, 1.2f);
            }
        }
    }

    public void ResetFocusedUI()
    {
        if (focusedUI != null)
        {
            if (focusedUI is CardUI cardUI)
            {
                cardUI.ResetFocus();
                InputManager.cursorStyleRequest.Dispatch(InputManager.CursorStyle.Default);
            }
            // Scale is reset for every element type, since any of them may have been enlarged to
            // 1.2.
            focusedUI.contentTransform.SetScale(1f, 1f);
            focusedUI = null;
        }
    }
}
