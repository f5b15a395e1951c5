/*
 * Serializable list of rarities that defines one draft bucket; it is exposed read-only, and
 * CardDraftRarityBucketState copies it before drawing from it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public sealed class CardDraftRarityBucketData : IBucketNode<CollectableRarity>
{
    [SerializeField]
    private List<CollectableRarity> _rarities;

    public IReadOnlyList<CollectableRarity> Rarities => this._rarities;
}
