/*
 * Serializable pair of a rarity type and an int ticket value.
 */
using System;
using UnityEngine;

[Serializable]
public struct RarityTicket
{
    [SerializeField]
    public CollectableRarity rarityType;
    [SerializeField]
    public int ticketValue;
}
