/*
 * Per-node region-run rule: count bounds, allowed battle placement, duplicate permission and
 * soul-count requirement.
 */
using System;

[Serializable]
public class RegionRunNodeData
{
    public MapNodeData mapNode;
    public int minCount;
    public int maxCount = -1;
    public bool allowBeforeMinorBattle = true;
    public bool allowBeforeMajorBattle = true;
    public bool allowDuplicateInRegion;
    public bool requireMinSoulCount;
}
