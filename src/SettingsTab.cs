using UnityEngine;
using TMPro;
using LansaLix;

public class SettingsTab : MonoBehaviour{

    public GameObject SectionRoot {
        get {
            return this.sectionRoot;
        }
    }

    [SerializeField] LansaLix.GameUISelectableButton button;
    [SerializeField] GameObject sectionRoot;

    NavigationGroup sectionNavGroup;

    /// <summary>
    /// Hiding a tab also hides its section, so no content stays visible without a tab button.
    /// </summary>
    public void SetVisible(bool visible) {
        this.button.gameObject.SetActive(visible);

        // we don't need to bother setting activate to false if the tab has never been activated, 
        // or if the tab was made visible again and needs to be closed
        if(!visible) {
            this.sectionRoot.SetActive(false);
        }
    }
    
    /// <summary>
    /// The active tab's button is made non-interactable, so the current tab cannot be pressed
    /// again.
    /// </summary>
    public void SetActivated(bool activated) {
        this.button.interactable = !activated;
        this.sectionRoot.gameObject.SetActive(activated);

        if(activated) {

            // The navigation group is looked up once and cached. If the section has none, the
            // refresh is skipped.
            this.sectionNavGroup ??= this.sectionRoot.GetComponent<NavigationGroup>();
            this.sectionNavGroup?.RefreshNavigation();
        }
    }

    public bool TryTrigger(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID) {

        return this.button.TryTrigger(mapping, triggeredUI, triggeredMappingID);
    }
}
