/*
 * An IGameUIComponent that does nothing on its own. It has no click mapping, no sub-components, no
 * audio and no custom trigger, and it never reports itself as activatable.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace LansaLix
{
    public class GameUIRaycastTarget : MonoBehaviour, IGameUIComponent
    {
        public Component component => this;

        public InputManager.Controls GetOnClickedMappingID()
        {
            return InputManager.Controls.NONE;
        }

        public bool IsOnClickedMappingID(InputManager.Controls type)
        {
            // The mapping is always NONE, so this is true only for NONE.
            return GetOnClickedMappingID() == type;
        }

        public bool IsGameUIComponent(IGameUIComponent other)
        {
            return this == other;
        }

        public T GetUISubComponent<T>() where T : class, IGameUISubComponent
        {
            return default;
        }

        public bool HasUISubComponent<T>() where T : class, IGameUISubComponent
        {
            return false;
        }

        public SoundManager.ButtonAudioType GetButtonHighlightedAudioType()
        {
            return SoundManager.ButtonAudioType.NONE;
        }

        public SoundManager.ButtonAudioType GetButtonSelectedAudioType()
        {
            return SoundManager.ButtonAudioType.NONE;
        }

        public string GetButtonSelectedCustomTrigger()
        {
            return null;
        }

        /// <summary>
        /// Because this is false, a GameUIControlMapping that resolves to this component keeps its
        /// prompt hidden.
        /// </summary>
        public bool CanBeActivated()
        {
            // This is never directly selected
            return false;
        }
    }
}
