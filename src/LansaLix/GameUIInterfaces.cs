using UnityEngine;
using UnityEngine.UI;

namespace LansaLix
{
    /// <summary>
    /// A UI element that input can point at, select and activate.
    /// </summary>
    public interface IGameUIComponent
    {
        Component component { get; }

        InputManager.Controls GetOnClickedMappingID();
        bool IsOnClickedMappingID(InputManager.Controls type);
        bool IsGameUIComponent(IGameUIComponent other);
        T GetUISubComponent<T>() where T : class, IGameUISubComponent;
        bool HasUISubComponent<T>() where T : class, IGameUISubComponent;
        SoundManager.ButtonAudioType GetButtonHighlightedAudioType();
        SoundManager.ButtonAudioType GetButtonSelectedAudioType();
        string GetButtonSelectedCustomTrigger();
        bool CanBeActivated();
    }

    /// <summary>
    /// A part that a game UI component finds beside it (in its children or parents) and hands out
    /// through GetUISubComponent.
    /// </summary>
    public interface IGameUISubComponent
    {
    }

    /// <summary>
    /// What the selectable game UI elements share, for GameUISelectableCommonExtensions.
    /// </summary>
    public interface IGameUISelectableCommon
    {
        Selectable GetSelectable();
        IGameUIComponent GetGameUIComponent();
        bool IsCurrentlyHighlighted();
        Navigation GetCachedNavigation();
        Navigation ClearCachedNavigation();
    }
}
