/*
 * Serializable claimed flag for a map event: MarkSeen sets it and can be extended by subclasses,
 * and MarkUnseen clears it.
 */
using System;
using UnityEngine;

[Serializable]
public class EventState : IMapStateClaimable
{
    [SerializeField]
    protected bool claimed;

    public bool Claimed => claimed;

    public void MarkUnseen()
    {
        claimed = false;
    }

    public virtual void MarkSeen(SaveManager saveManager)
    {
        claimed = true;
    }
}
