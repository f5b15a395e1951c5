using System;
using UnityEngine;

/// <summary>
/// How targets are highlighted while a card is aimed: the outline color and the kind of target
/// (valid, invalid...) that the room and character highlights show.
/// </summary>
[Serializable]
public sealed class SelectionStyle
{
    /// <summary>
    /// A plain white highlight with no target kind.
    /// </summary>
    public static readonly SelectionStyle DEFAULT = new SelectionStyle();

    [SerializeField]
    private Color outlineColor = Color.white;

    [SerializeField]
    private RoomTargetingUI.TargetType targetType = RoomTargetingUI.TargetType.None;

    public Color OutlineColor => outlineColor;

    public RoomTargetingUI.TargetType TargetType => targetType;
}
