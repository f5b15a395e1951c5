/*
 * A plain Selectable that takes part in the game's UI selection and explicit navigation. Its
 * pointer and selection callbacks run only while the object is active in the hierarchy, calling
 * the shared common handlers and then the base Selectable. It raises its own click signal for left
 * clicks. Navigation can be switched off and restored through a cached copy, and SetNavigation
 * replaces navigation while dropping that cache. On Start it looks for a sub-component on itself,
 * its children or its parents.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LansaLix {
    public class GameUISelectableWithNavigation : Selectable, IGameUIComponent, IGameUISelectableCommon, IExplicitNavElement, IPointerClickHandler {
        [SerializeField] private SoundManager.ButtonAudioType _onHighlightedAudio;

        protected IGameUISubComponent _uiSubComponent;

        [SerializeField][HideInInspector] private Navigation _cachedNavigation;

        public Component component {
            get { return this; }
        }
        
        public Navigation GetCachedNavigation() {
            // Mode None is the default value and marks the cache as empty, so the current
            // navigation is captured on the first call.
            if (_cachedNavigation.mode == Navigation.Mode.None) {
                _cachedNavigation = navigation;
            }
            
            return _cachedNavigation;
        }
        
        public Navigation ClearCachedNavigation() {
            return _cachedNavigation = default;
        }
        
        public void SetNavigation(Navigation nav) {
            // Clearing the cache first means the next GetCachedNavigation captures nav instead of
            // returning the old settings.
            _cachedNavigation = default;
            navigation = nav;
        }

        protected override void Start() {
            base.Start();

            _uiSubComponent = GetComponentInChildren<IGameUISubComponent>();
            if (_uiSubComponent == null) {
                _uiSubComponent = GetComponentInParent<IGameUISubComponent>();
            }
        }

        public Selectable GetSelectable() {
            return this;
        }
        
		public Selectable GetNavigationTarget(NavigationGroup.Direction direction) {
		    // Every direction resolves to this element itself.
		    return this;
		}

        public IGameUIComponent GetGameUIComponent() {
            return this;
        }

        public bool CanBeNavigated() {
            // Navigable only when active, interactable and with a navigation mode other than None,
            // which ToggleNavigation(false) sets.
            if (gameObject != null && gameObject.activeInHierarchy && interactable) {
                return navigation.mode != Navigation.Mode.None;
            }
            return false;
        }
        
        public bool IsCurrentlyHighlighted() {
            // Pressed counts as highlighted too, so ClearHighlighting also resets a pressed look.
            return currentSelectionState == SelectionState.Highlighted || currentSelectionState == SelectionState.Pressed;
        }

        public bool IsCurrentlySelected() {
            return currentSelectionState == SelectionState.Selected;
        }

        public bool IsGameUIComponent(IGameUIComponent other) {
            return this == other;
        }

        public T GetUISubComponent<T>() where T : class, IGameUISubComponent {
            return _uiSubComponent as T;
        }

        public bool HasUISubComponent<T>() where T : class, IGameUISubComponent {
            return _uiSubComponent != null && _uiSubComponent is T;
        }

        public InputManager.Controls GetOnClickedMappingID() {
            return InputManager.Controls.NONE;
        }

        public bool IsOnClickedMappingID(InputManager.Controls type) {
            return false;
        }

        public virtual SoundManager.ButtonAudioType GetButtonHighlightedAudioType() {
            return _onHighlightedAudio;
        }

        public virtual SoundManager.ButtonAudioType GetButtonSelectedAudioType() {
            return SoundManager.ButtonAudioType.NONE;
        }

        public string GetButtonSelectedCustomTrigger() {
            return null;
        }

        public bool CanBeActivated() {
            return true;
        }

        public override void OnPointerEnter(PointerEventData eventData) {
            if (gameObject.activeInHierarchy && InputManager.Inst.currentInputDeviceMode == InputDeviceType.Mouse) {
                this.OnPointerEnterCommon(eventData);
                base.OnPointerEnter(eventData);
            }
        }

        public override void OnPointerExit(PointerEventData eventData) {
            if (gameObject.activeInHierarchy) {
                this.OnPointerExitCommon(eventData);
                base.OnPointerExit(eventData);
            }
        }

        public override void OnSelect(BaseEventData eventData) {
            if (gameObject.activeInHierarchy) {
                this.OnSelectCommon(eventData);
                base.OnSelect(eventData);
            }
        }

        public override void OnDeselect(BaseEventData eventData) {
            if (gameObject.activeInHierarchy) {
                this.OnDeselectCommon(eventData);
                base.OnDeselect(eventData);
            }
        }
        
        public virtual void OnPointerClick(PointerEventData eventData) {
            // Selectable does not handle clicks itself, so this element signals left clicks
            // directly, gated by CoreInput's click timing; unlike OnPointerClickCommon,
            // interactability is not checked here.
            if (gameObject.activeInHierarchy && CoreInput.CanAcceptClickAtEventTime(Time.time) && eventData.button == PointerEventData.InputButton.Left) {
                UISignals.OnPointerClick(eventData, this);
            }
        }

        public override void OnPointerUp(PointerEventData eventData) {
            base.OnPointerUp(eventData);

            // Called after base.OnPointerUp, so the Selectable's own release handling finishes
            // first, on every pointer up regardless of button.
            InputManager.Inst.DeselectedEventSystemGameObject();
        }
    }
}
