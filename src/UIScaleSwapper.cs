/*
 * Base for components that react to the UI scale preference. When autoRefresh is set, it applies
 * the current mode on enable and follows later changes until disabled; subclasses override
 * SetUIScaleMode.
 */
using LansaLix;
using UnityEngine;

public class UIScaleSwapper : MonoBehaviour {

    [SerializeField]
    private bool autoRefresh;

    public void OnEnable() {
        if (autoRefresh) {
            if (PreferencesManager.Instance != null) {
                // Applies the current mode immediately, so the component is correct before any
                // change event arrives.
                SetUIScaleMode(PreferencesManager.Instance.GetUIScaleMode());
            }
            PreferencesManager.Instance?.uiScaleModeChanged.AddListener(HandleUIScaleModeChanged);
        }
    }

    public void OnDisable() {
        PreferencesManager.Instance?.uiScaleModeChanged.RemoveListener(HandleUIScaleModeChanged);
    }

    private void HandleUIScaleModeChanged(PreferencesManager.UIScaleMode uiScaleMode) {
        // Events arriving while the object is destroyed or inactive are ignored.
        if (GameObjectUtil.IsDestroyedOrInactive(this)) {
            return;
        }

        SetUIScaleMode(uiScaleMode);
    }

    public virtual void SetUIScaleMode(PreferencesManager.UIScaleMode uiScaleMode) {
    }
}
