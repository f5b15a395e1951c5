/*
 * Holds, as an editor-created asset, the table of sprites used to show input controls, each paired
 * with a sprite name for embedding in TextMeshPro text. TryGetSpriteForControlMapping picks a
 * table by the mapping's device, scans it in array order and returns the first matching entry.
 * Gamepads first resolve a per-icon-set table through GetGamepadIconSetImages.
 * TryGetSpriteForKeyLabel instead picks a blank key image sized to fit a text label. Both lookups
 * clear their out values and return false when nothing matches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;

namespace LansaLix
{
    [CreateAssetMenu(menuName = "LansaLix/ControlMappingImageSettings")]
    public class ControlMappingImageSettings : ScriptableObject
    {
        #region class KeyboardButtonImage

        [Serializable]
        private class KeyboardButtonImage
        {
            public KeyCode key;
            public Sprite sprite;
            [Tooltip("Sprite name in Atlas_Controls.asset. For inserting into TextMeshPro text.")]
            public string spriteNameInAtlas;
        };

        #endregion

        #region class BlankKeyboardButtonImage

        [Serializable]
        private class BlankKeyboardButtonImage
        {
            /// <summary>
            /// Longest label, in characters, that this blank key image can hold; compared against
            /// the label's Length in TryGetSpriteForKeyLabel.
            /// </summary>
            public int maxLength;
            public Sprite sprite;
            [Tooltip("Sprite name in Atlas_Controls.asset. For inserting into TextMeshPro text.")]
            public string spriteNameInAtlas;
        };

        #endregion

        #region class MouseButtonImage

        [Serializable]
        private class MouseButtonImage
        {
            public MouseButton button;
            public Sprite sprite;
            [Tooltip("Sprite name in Atlas_Controls.asset. For inserting into TextMeshPro text.")]
            public string spriteNameInAtlas;
        }

        #endregion

        #region class MouseAxisImage

        [Serializable]
        private class MouseAxisImage
        {
            public MouseAxis axis;
            public Sprite sprite;
            [Tooltip("Sprite name in Atlas_Controls.asset. For inserting into TextMeshPro text.")]
            public string spriteNameInAtlas;
        }

        #endregion

        #region class GamepadButtonImage

        [Serializable]
        private class GamepadButtonImage
        {
            public GamepadButton button;
            public Sprite sprite;
            [Tooltip("Sprite name in Atlas_Controls.asset. For inserting into TextMeshPro text.")]
            public string spriteNameInAtlas;
        }

        #endregion

        #region class GamepadAxisImage

        [Serializable]
        private class GamepadAxisImage
        {
            public GamepadAxis axis;
            public Sprite sprite;
            [Tooltip("Sprite name in Atlas_Controls.asset. For inserting into TextMeshPro text.")]
            public string spriteNameInAtlas;
        }

        #endregion

        #region class GamepadProductImages

        [Serializable]
        private class GamepadProductImages
        {
            /// <summary>
            /// Icon set this group of images belongs to; an entry for XBOX also serves as the
            /// fallback for icon sets with no entry of their own.
            /// </summary>
            public GamepadIconSet product;
            public GamepadButtonImage[] buttons;
            public GamepadAxisImage[] axis;
        }

        #endregion

        [Header("Keyboard")]
        [SerializeField]
        private Sprite _keyboardBase;
        [SerializeField]
        private KeyboardButtonImage[] _keyboardButtons;
        /// <summary>
        /// Searched in array order, so entries should run from shortest to longest maxLength for
        /// the smallest fitting key to be chosen.
        /// </summary>
        [SerializeField]
        private BlankKeyboardButtonImage[] _blankKeyboardButtons;

        [Header("Mouse")]
        [SerializeField]
        private MouseButtonImage[] _mouseButtons;

        [SerializeField]
        private MouseAxisImage[] _mouseAxes;

        [Header("Gamepad")]
        [SerializeField]
        private List<GamepadProductImages> _gamepadImages;

        /// <summary>
        /// The out values are set to null up front so a false return leaves them empty. Within each
        /// array the first match wins, so duplicate keys or buttons after the first are never
        /// reached.
        /// </summary>
        public bool TryGetSpriteForControlMapping(GamepadIconSet iconSet, CoreInputControlMapping mapping, out Sprite sprite, out string spriteNameInAtlas)
        {
            sprite = null;
            spriteNameInAtlas = null;
            switch (mapping.deviceID)
            {
                case InputDeviceType.Keyboard:
                    for (int i = 0; i < _keyboardButtons.Length; ++i)
                    {
                        if (_keyboardButtons[i].key == mapping.keyCode)
                        {
                            sprite = _keyboardButtons[i].sprite;
                            spriteNameInAtlas = _keyboardButtons[i].spriteNameInAtlas;
                            return true;
                        }
                    }
                    break;
                case InputDeviceType.Mouse:
                    for (int i = 0; i < _mouseButtons.Length; ++i)
                    {
                        if (_mouseButtons[i].button == mapping.mouseButtonID)
                        {
                            sprite = _mouseButtons[i].sprite;
                            spriteNameInAtlas = _mouseButtons[i].spriteNameInAtlas;
                            return true;
                        }
                    }
                    // if no buttonID registered, lookup by keycode
                    for (int i = 0; i < _mouseButtons.Length; ++i)
                    {
                        // Second pass over the same array, comparing against the mouse button that
                        // GetMouseButton derives from the mapping's key code; it runs only when
                        // the first pass found nothing.
                        if (_mouseButtons[i].button == mapping.keyCode.GetMouseButton())
                        {
                            sprite = _mouseButtons[i].sprite;
                            spriteNameInAtlas = _mouseButtons[i].spriteNameInAtlas;
                            return true;
                        }
                    }
                    // Axes are checked only after both button passes fail, so a mapping that
                    // matches a button image never reaches its axis image.
                    for (int i = 0; i < _mouseAxes.Length; ++i)
                    {
                        if (_mouseAxes[i].axis == mapping.mouseAxisID)
                        {
                            sprite = _mouseAxes[i].sprite;
                            spriteNameInAtlas = _mouseAxes[i].spriteNameInAtlas;
                            return true;
                        }
                    }
                    break;
                case InputDeviceType.Gamepad:
                    // A gamepad mapping is looked up as a button when it has one, and as an axis
                    // only when its button is None; if neither is set, nothing is searched and the
                    // method returns false.
                    if (mapping.padButtonID != GamepadButton.None)
                    {
                        // Resolves the images for the requested icon set, or the XBOX images when
                        // that set has no entry.
                        GamepadProductImages images = GetGamepadIconSetImages(iconSet);
                        for (int i = 0; i < images.buttons.Length; ++i)
                        {
                            if (images.buttons[i].button == mapping.padButtonID)
                            {
                                sprite = images.buttons[i].sprite;
                                spriteNameInAtlas = images.buttons[i].spriteNameInAtlas;
                                return true;
                            }
                        }
                    }
                    else if (mapping.padAxisID != GamepadAxis.None)
                    {
                        GamepadProductImages images = GetGamepadIconSetImages(iconSet);
                        for (int i = 0; i < images.axis.Length; ++i)
                        {
                            if (images.axis[i].axis == mapping.padAxisID)
                            {
                                sprite = images.axis[i].sprite;
                                spriteNameInAtlas = images.axis[i].spriteNameInAtlas;
                                return true;
                            }
                        }
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// Returns the first blank image whose maxLength is at least the label length. For example,
        /// with entries of maxLength 2, 4 and 8, the label Tab (length 3) skips 2 and gets the 4
        /// entry; a label of length 9 matches none and returns false. An empty label takes the
        /// first entry.
        /// </summary>
        public bool TryGetSpriteForKeyLabel(string label, out Sprite sprite, out string spriteNameInAtlas)
        {
            sprite = null;
            spriteNameInAtlas = null;
            foreach (BlankKeyboardButtonImage image in _blankKeyboardButtons)
            {
                if (image.maxLength >= label.Length)
                {
                    sprite = image.sprite;
                    spriteNameInAtlas = image.spriteNameInAtlas;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// An exact match on product returns at once. Each XBOX entry seen before a match is kept,
        /// so when nothing matches the last XBOX entry in the list is returned, and null when there
        /// is no XBOX entry either.
        /// </summary>
        private GamepadProductImages GetGamepadIconSetImages(GamepadIconSet iconSet)
        {
            GamepadProductImages defaultImages = null;
            foreach (GamepadProductImages product in _gamepadImages)
            {
                if (product.product == iconSet)
                {
                    return product;
                }
                else if (product.product == GamepadIconSet.XBOX)
                {
                    defaultImages = product;
                }
            }
            return defaultImages;
        }
    }
}
