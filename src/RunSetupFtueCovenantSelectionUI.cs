/*
 * Runs a first-time dialog offering two covenant choices labelled 0 and 1. FtueCoroutine opens the
 * dialog, waits a frame, asks the ScreenManager to select the default object (the first button),
 * waits again, and then blocks until requestClosure is set. ApplyScreenInput sets that flag when
 * either button fires, after invoking that button's callback, or on close input, which invokes no
 * callback.
 */
using System;
using System.Collections;
using LansaLix;
using TMPro;
using UnityEngine;

public sealed class RunSetupFtueCovenantSelectionUI : MonoBehaviour
{
    [SerializeField, LocalizedTextKey] string buttonKey = string.Empty;
    [SerializeField] ScreenDialog                               screenDialog;
    [SerializeField] GameUISelectableButton                     buttonCov0;
    [SerializeField] GameUISelectableButton                     buttonCov1;
    [SerializeField] TextMeshProUGUI                            labelCov0;
    [SerializeField] TextMeshProUGUI                            labelCov1;

    public Action OnSelectedCov0;
    public Action OnSelectedCov1;

    /// <summary>
    /// Set by a button choice or close input. This class never clears it, so once set,
    /// IsConsumingInputs stays false.
    /// </summary>
    bool requestClosure;

    public IGameUIComponent GetDefaultGameUISelectable()
    {
        return buttonCov0;
    }

    public bool IsOpen => screenDialog.Active;


    /// <summary>
    /// Both labels format buttonKey with the fixed values 0 and 1.
    /// </summary>
    public void SetAscensionLevel(int ascensionLevel)
    {
        TextMeshProHelper.SetTextSafe(labelCov0, string.Format(buttonKey.Localize(), 0), true);
        TextMeshProHelper.SetTextSafe(labelCov1, string.Format(buttonKey.Localize(), 1), true);
    }

    public bool IsConsumingInputs()
    {
        return gameObject.activeSelf && !requestClosure;
    }

    public IEnumerator FtueCoroutine(ScreenManager screenManager)
    {
        screenDialog.SetActive(true, gameObject);

        // Waits one frame after activation before asking the ScreenManager to select the default
        // object.
        yield return null;

        screenManager.SelectDefaultGameObject(false);

        yield return null;

        yield return new WaitUntil(
            () =>
            {
                return requestClosure;
            });

        screenDialog.SetActive(false, gameObject);
    }

    /// <summary>
    /// While consuming, every input is reported as handled, even one that matches neither button
    /// nor close.
    /// </summary>
    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (!IsConsumingInputs())
        {
            return false;
        }

        

        if (buttonCov0.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            OnSelectedCov0?.Invoke();
            requestClosure = true;
            return true;
        }

        if (buttonCov1.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            OnSelectedCov1?.Invoke();
            requestClosure = true;
            return true;
        }
        
        
        if (InputHelper.IsCloseInput(triggeredMappingID))
        {
            requestClosure = true;
            return true;
        }

        return true;
    }
}
