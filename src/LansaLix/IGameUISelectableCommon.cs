using UnityEngine.UI;

namespace LansaLix
{
    /// <summary>
    /// What the selectable UI elements share, so that highlighting and navigation work the same
    /// for all of them.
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
