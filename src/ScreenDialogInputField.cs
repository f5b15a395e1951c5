/*
 * Wraps a Unity InputField with a confirm callback that is cleared after one OnConfirm. Cancel
 * empties the text, drops the callback and hides the panel.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class ScreenDialogInputField : MonoBehaviour {
    [SerializeField] private InputField _inputField;

    private Action _inputConfirmCallback;

    public void Show() {
        gameObject.SetActive(true);
    }

    public void Hide() {
        gameObject.SetActive(false);
    }

    public void Setup(Action onConfirm = null, string initText=null) {
        // A null initText keeps whatever text the field already holds.
        if (initText!=null) {
            _inputField.text = initText;
        }
        _inputConfirmCallback = onConfirm;
    }

    public void Cancel() {
        _inputField.text = string.Empty;

        _inputConfirmCallback = null;

        Hide();
    }

    public string GetTextValue() {
        return _inputField.text;
    }

    public void OnConfirm() {
        _inputConfirmCallback?.Invoke();
        _inputConfirmCallback = null;
    }
}
