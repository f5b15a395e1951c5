/*
 * A TextMeshPro input field that joins the game's UI selection system, passing pointer and
 * selection events to the shared common handlers before the base input field handles them. On
 * Start, in play mode only, it finds a sub-component and records the caret's configured color.
 * That recorded color lets the caret be hidden while the field is deselected and shown again on
 * select. It has no click mapping, audio or custom trigger of its own, returning NONE, false or
 * null for those queries.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LansaLix {
    public class GameUISelectableInputField : TMP_InputField, IGameUIComponent, IGameUISelectableCommon {
        protected IGameUISubComponent _uiSubComponent;

        private bool _isInitialized;

        private bool _customCaretColor;

        private Color _caretColor;

        private Color _caretColorInvisible;

        [SerializeField][HideInInspector]
        private Navigation _cachedNavigation;

        protected override void Start() {
            base.Start();

            if (!Application.isPlaying) {
                return;
            }

            // Children, including this object, are searched first; the parent chain is searched
            // only when none is found.
            _uiSubComponent = GetComponentInChildren<IGameUISubComponent>();
            if (_uiSubComponent == null) {
                _uiSubComponent = GetComponentInParent<IGameUISubComponent>();
            }

            _customCaretColor = customCaretColor;
            _caretColor = caretColor;
            // Same caret color with alpha zero, used to hide the caret without changing its hue.
            _caretColorInvisible = ColorUtil.SetAlpha(caretColor, 0.0f);

            _isInitialized = true;
        }

        public void Clear() {
            text = string.Empty;
        }

        private void SetCaretVisible(bool visible) {
            // Before Start has recorded the original caret settings, for example outside play
            // mode, nothing is changed, so the caret is never set from unrecorded values.
            if (!_isInitialized) {
                return;
            }

            if (visible) {
                customCaretColor = _customCaretColor;
                caretColor = _caretColor;
            } else {
                // Custom caret color is forced on because the transparent color only takes effect
                // while the custom color is in use.
                customCaretColor = true;
                caretColor = _caretColorInvisible;
            }
        }

        public Selectable GetSelectable() {
            return this;
        }

        public IGameUIComponent GetGameUIComponent() {
            return this;
        }

        public bool IsCurrentlyHighlighted() {
            // Only the Highlighted state counts; unlike the navigation selectable, Pressed is not
            // treated as highlighted.
            return currentSelectionState == Selectable.SelectionState.Highlighted;
        }

        public Navigation GetCachedNavigation() {
            // A default Navigation has mode None, so that mode marks an empty cache; the live
            // navigation is copied in on first use and kept until ClearCachedNavigation resets it.
            if (_cachedNavigation.mode == Navigation.Mode.None) {
                _cachedNavigation = navigation;
            }

            return _cachedNavigation;
        }

        public Navigation ClearCachedNavigation() {
            return _cachedNavigation = default;
        }

        public Component component {
            get { return this; }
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

        public SoundManager.ButtonAudioType GetButtonHighlightedAudioType() {
            return SoundManager.ButtonAudioType.NONE;
        }

        public SoundManager.ButtonAudioType GetButtonSelectedAudioType() {
            return SoundManager.ButtonAudioType.NONE;
        }

        public string GetButtonSelectedCustomTrigger() {
            return null;
        }

        public bool CanBeActivated() {
            return true;
        }

        public override void OnPointerEnter(PointerEventData eventData) {
            // Pointer enter is ignored entirely, including the base handling, unless the current
            // input device mode is mouse.
            if (InputManager.Inst.currentInputDeviceMode == InputDeviceType.Mouse) {
                this.OnPointerEnterCommon(eventData);
                base.OnPointerEnter(eventData);
            }
        }

        public override void OnPointerExit(PointerEventData eventData) {
            this.OnPointerExitCommon(eventData);
            base.OnPointerExit(eventData);
        }

        public override void OnPointerClick(PointerEventData eventData) {
            this.OnPointerClickCommon(eventData);
            base.OnPointerClick(eventData);
        }

        public override void OnSelect(BaseEventData eventData) {
            this.OnSelectCommon(eventData);
            base.OnSelect(eventData);

            SetCaretVisible(true);
        }

        public override void OnDeselect(BaseEventData eventData) {
            this.OnDeselectCommon(eventData);
            base.OnDeselect(eventData);

            SetCaretVisible(false);
        }
    }
}
