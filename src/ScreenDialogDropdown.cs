/*
 * Wraps a Unity Dropdown with a confirm callback that fires at most once per Setup. Setup replaces
 * the options and stores the callback. OnConfirm invokes the callback and then clears it, and
 * Cancel clears the options and callback and hides the panel.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System;

public class ScreenDialogDropdown : MonoBehaviour {
    [SerializeField] private Dropdown _dropdown;

    private Action _dropdownConfirmCallback;

    public void Show() {
        gameObject.SetActive(true);
    }

    public void Hide() {
        gameObject.SetActive(false);
    }

    public void Setup(List<String> options, Action onConfirm = null) {
        SetupOptions(options);
        _dropdownConfirmCallback = onConfirm;
    }

    public void Cancel() {
        _dropdown.ClearOptions();

        _dropdownConfirmCallback = null;

        Hide();
    }

    public string GetCurrentOption() {
        // Indexes only after INRANGE accepts value against 0 and Count - 1; otherwise returns
        // null, which avoids indexing into an empty option list.
        if (CoreUtil.INRANGE(_dropdown.value, 0, _dropdown.options.Count - 1)) {
            return _dropdown.options[_dropdown.value].text;
        }

        return null;
    }

    private void SetupOptions(List<String> options) {
        _dropdown.ClearOptions();
        _dropdown.AddOptions(options);
    }

    public void OnConfirm() {
        _dropdownConfirmCallback?.Invoke();
        _dropdownConfirmCallback = null;
    }
}
