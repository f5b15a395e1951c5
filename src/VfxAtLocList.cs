using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// More VFX to play along with a primary one.
/// </summary>
[Serializable]
public sealed class VfxAtLocList
{
    [SerializeField]
    private List<VfxAtLoc> vfxList = new List<VfxAtLoc>();

    public IReadOnlyList<VfxAtLoc> GetVfxList() => vfxList;
}
