using UnityEngine;

namespace LansaLix
{
    /// <summary>
    /// A UI element that the input manager can highlight, select and click: buttons, input
    /// fields, raycast targets.
    /// </summary>
    public interface IGameUIComponent
    {
        /// <summary>
        /// The component itself; null once it is destroyed.
        /// </summary>
        Component component { get; }

        bool IsGameUIComponent(IGameUIComponent other);

        /// <summary>
        /// The sub component found on the element or its parents, if it is a T.
        /// </summary>
        T GetUISubComponent<T>() where T : class, IGameUISubComponent;

        InputManager.Controls GetOnClickedMappingID();

        bool IsOnClickedMappingID(InputManager.Controls type);

        SoundManager.ButtonAudioType GetButtonHighlightedAudioType();

        SoundManager.ButtonAudioType GetButtonSelectedAudioType();

        string GetButtonSelectedCustomTrigger();

        bool CanBeActivated();
    }
}
