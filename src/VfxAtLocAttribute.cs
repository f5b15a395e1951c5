using UnityEngine;

/// <summary>
/// Limits the locations that the inspector offers for a VfxAtLoc field to those with the given
/// attributes, and says whether it shows the facing and the right-facing prefab.
/// </summary>
public sealed class VfxAtLocAttribute : PropertyAttribute
{
    public readonly VfxAtLoc.LocAttr allowedAttributes;
    public readonly bool showFacing;
    public readonly bool showRightPrefab;

    public VfxAtLocAttribute(VfxAtLoc.LocAttr allowedAttributes, bool showFacing = false, bool showRightPrefab = false)
    {
        this.allowedAttributes = allowedAttributes;
        this.showFacing = showFacing;
        this.showRightPrefab = showRightPrefab;
    }
}
