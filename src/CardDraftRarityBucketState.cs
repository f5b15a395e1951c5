/*
 * A consumable bag of rarities copied from bucket data; each Pop draws one at random from the
 * Rewards random stream and removes it, so the bag empties after as many pops as it had entries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public sealed class CardDraftRarityBucketState : IBucketState<CardDraftRarityBucketData, CollectableRarity>
{
    [SerializeField]
    private List<CollectableRarity> _rarities;

    public bool IsEmpty => this._rarities == null || this._rarities.Count == 0;

    private CardDraftRarityBucketState()
    {
        // Only Copy uses this constructor; it starts with an empty list that Copy then fills.
        this._rarities = new List<CollectableRarity>(0);
    }

    public CardDraftRarityBucketState(CardDraftRarityBucketData bucketData)
    {
        this.Setup(bucketData);
    }

    public void Setup(CardDraftRarityBucketData bucketData)
    {
        this._rarities = new List<CollectableRarity>(bucketData.Rarities);
    }

    public CardDraftRarityBucketState Copy()
    {
        CardDraftRarityBucketState copy = new CardDraftRarityBucketState();
        copy._rarities.AddRange(this._rarities);
        return copy;
    }

    public CollectableRarity Pop()
    {
        // The caller must only pop a non-empty state, which CardDraftRarityBucket.Pop ensures by
        // picking a state whose IsEmpty is false.
        CollectableRarity rarity = this._rarities[RandomManager.Range(0, this._rarities.Count, RngId.Rewards)];
        // Removes the first entry equal to the drawn value; with duplicate rarities this still
        // removes exactly one copy of that rarity.
        this._rarities.Remove(rarity);
        return rarity;
    }
}
