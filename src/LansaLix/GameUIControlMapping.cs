/*
 * Shows the input prompt sprite, and optional text, for one InputManager control and keeps it
 * current. The control is the serialized default mapping; when that is NONE, it is the click
 * mapping of the nearest IGameUIComponent found in Start. Input-mode and gamepad-type signals
 * re-fetch the sprite, while screen changes and button-state changes only re-check visibility.
 * InputManager and ScreenManager arrive through the DepInjector provider callbacks.
 */
using DG.Tweening;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LansaLix
{
    public class GameUIControlMapping : MonoBehaviour, IClient
    {
        [SerializeField]
        private Image _image;

        [SerializeField]
        private TMP_Text _label;

        [SerializeField]
        private AspectRatioFitter _aspectRatioFitter;

        [SerializeField]
        [Tooltip("(Optional) Sprite to use if no mapping for the current input device exists")]
        private Sprite _defaultSprite;

        [SerializeField]
        [Tooltip("(Optional) Mapping to show if there's no associated GameUIComponent to check.")]
        protected InputManager.Controls _defaultMapping;

        private IGameUIComponent _gameUiComponent;
        protected InputManager.Controls _mappingID;

        // inject these under normal circumstances
        private InputManager _inputManager;
        private ScreenManager _screenManager;

        private string labelText;

        /// <summary>
        /// Toggles both the GameObject and this component's enabled flag, and re-fetches the sprite
        /// only when activating. When deactivating, RefreshVisible returns false because enabled is
        /// now false, so the result tells whether the prompt ends up shown.
        /// </summary>
        public bool SetActive(bool active)
        {
            gameObject.SetActive(active);
            enabled = active;

            if(active)
            {
                RefreshSprite();
            }

            return RefreshVisible();
        }

        private void HandleScreenChanged()
        {
            RefreshVisible();
        }

        private void HandleButtonStateChanged()
        {
            RefreshVisible();
        }

        /// <summary>
        /// Both device arguments are ignored here, and any input-mode change just re-fetches the
        /// sprite for the current mapping.
        /// </summary>
        protected virtual void OnInputModeChanged(InputDeviceType deviceID, InputDeviceType previousdeviceID)
        {
            RefreshSprite();
        }

        protected virtual void OnGamepadTypeChanged()
        {
            RefreshSprite();
        }

        private void RefreshSprite()
        {
            if (_image == null)
                return;

            Sprite sprite;
            string text;
            string mappingString;
            // The sprite and text come from InputManager.Inst for _mappingID, and the mapping
            // string is discarded. A null sprite hides the prompt through ShouldShow.
            InputManager.Inst.GetSpriteAndLabelForMapping(_mappingID, out sprite, out mappingString, out text);

            SetSprite(sprite, text);
        }

        private InputDeviceType GetAlternateDeviceID(InputDeviceType deviceID)
        {
            switch (deviceID)
            {
                case InputDeviceType.Keyboard:
                    return InputDeviceType.Mouse;
                case InputDeviceType.Mouse:
                    return InputDeviceType.Keyboard;
            }

            return InputDeviceType.None;
        }

        private void SetSprite(Sprite sprite, string text = null)
        {
            if (_image == null)
                return;

            _image.sprite = sprite;

            this.labelText = text;
            // labelText is stored even without a label, because RefreshVisible reads it to decide
            // whether the label shows.
            _label.OrNull()?.SetTextSafe(text);
            
            RefreshVisible();

            // Keeps the image's proportions matching the sprite: a 64 by 32 sprite sets
            // aspectRatio to 64 / 32 = 2. When the sprite is null this is skipped and the previous
            // ratio stays.
            if (sprite && _aspectRatioFitter)
            {
                _aspectRatioFitter.aspectRatio = sprite.rect.width / sprite.rect.height;
            }
        }

        /// <summary>
        /// Returns false without touching anything when there is no image or the component is
        /// disabled. Hiding only turns off the Image and label components; the image's GameObject
        /// is activated when shown but never deactivated here.
        /// </summary>
        public virtual bool RefreshVisible()
        {
            if (_image == null || !enabled)
            {
                return false;
            }

            bool show = ShouldShow();

            _image.enabled = show;

            if(_label)
            {
                _label.enabled = show && !string.IsNullOrEmpty(labelText);
            }

            if(show)
            {
                _image.gameObject.SetActive(true);
            }

            return show;
        }

        protected virtual bool ShouldShow()
        {
            // A GameUIRaycastTarget always reports CanBeActivated false, so a prompt resolved to
            // one in Start never shows. A GameUISelectableButton hides it unless the button is
            // active, interactable and in the Enabled state.
            return _image.sprite != null &&
                   (_gameUiComponent == null || _gameUiComponent.CanBeActivated());
        }

        /// <summary>
        /// Does not redo the component lookup from Start and does not re-fetch the sprite. The new
        /// sprite appears on the next input-mode or gamepad change, or on SetActive(true).
        /// </summary>
        public void SetDefaultMapping(InputManager.Controls mapping)
        {
            _defaultMapping = mapping;
            _mappingID = _defaultMapping;
        }

        private void Awake()
        {
        }

        private void Start()
        {
            // Without a default sprite the image starts empty, so nothing shows until a sprite for
            // the mapping is fetched.
            if (_image != null && _defaultSprite == null)
            {
                SetSprite(null);
            }

            if (_defaultMapping != InputManager.Controls.NONE)
            {
                _mappingID = _defaultMapping;
                //In the case of ScreenButtonControls, we assume default mapping
            }
            else
            {
                // GetComponentInChildren checks this GameObject first and then its active
                // children; the parent search is the fallback for ancestors.
                _gameUiComponent = GetComponentInChildren<IGameUIComponent>();
                if (_gameUiComponent == null)
                {
                    _gameUiComponent = GetComponentInParent<IGameUIComponent>();
                }

                if (_gameUiComponent != null)
                {
                    _mappingID = _gameUiComponent.GetOnClickedMappingID();
                    GameUISelectableButton selectableButton = _gameUiComponent as GameUISelectableButton;
                    // Only buttons expose a state signal. Subscribing makes the prompt re-check
                    // visibility on every state change or selection transition of the button.
                    if (selectableButton)
                    {
                        selectableButton.StateChangedSignal.AddListener(HandleButtonStateChanged);
                    }
                }
            }

            CoreSignals.InputModeChanged.AddListener(OnInputModeChanged);
            CoreSignals.GamepadTypeChanged.AddListener(OnGamepadTypeChanged);

            DepInjector.AddClient(this);
        }

        private void OnDestroy()
        {
            CoreSignals.InputModeChanged.RemoveListener(OnInputModeChanged);
            CoreSignals.GamepadTypeChanged.RemoveListener(OnGamepadTypeChanged);
            DepInjector.Remove<GameUIControlMapping>(this);
            
            var gameUISelectable = _gameUiComponent as GameUISelectableButton;
            if (gameUISelectable && gameUISelectable)
            {
                gameUISelectable.StateChangedSignal.RemoveListener(HandleButtonStateChanged);
            }

            _screenManager?.screenChangedSignal.RemoveListener(HandleScreenChanged);
        }

        public void NewProviderAvailable(IProvider newProvider)
        {
            if (DepInjector.MapProvider(newProvider, ref _inputManager)) 
            {
                // The current device mode is applied with None as the previous mode, so the sprite
                // refreshes as soon as the InputManager arrives.
                OnInputModeChanged(_inputManager.currentInputDeviceMode, InputDeviceType.None);
            }

            if (DepInjector.MapProvider(newProvider, ref _screenManager))
            {
                _screenManager.screenChangedSignal.AddListener(HandleScreenChanged);
            }
        }

        public void NewProviderFullyInstalled(IProvider newProvider)
        {
            // Reads _inputManager, which only NewProviderAvailable assigns.
            if (newProvider is InputManager)
            { 
                //Handle initial state on start
                OnInputModeChanged(_inputManager.currentInputDeviceMode, _inputManager.previousInputDeviceMode);
            }
        }

        public void ProviderRemoved(IProvider removeProvider)
        {
            DepInjector.UnmapProvider(removeProvider, ref _inputManager);

            if(DepInjector.UnmapProvider(removeProvider, ref _screenManager))
            {
                (removeProvider as ScreenManager).screenChangedSignal.RemoveListener(HandleScreenChanged);
            }
        }
    }
}
