/*
 * Hands out card rarities from a queue of rarity bags, one state per data entry, drawing at random
 * from the first bag that still has entries. Emptied bags are removed after each draw. Once every
 * bag is used up, a fresh bag built from the last data entry is added, so that entry repeats
 * forever. For example, with data [[Rare, Common, Common], [Uncommon]], the first three pops
 * return those three in random order, and every pop after that returns Uncommon. Copy duplicates
 * each state but shares the last data reference.
 */
using System;
using System.Collections.Generic;
using LansaLix.Logging;
using UnityEngine;

[Serializable]
public sealed class CardDraftRarityBucket : IBucket<CardDraftRarityBucketData, CollectableRarity>
{
    [SerializeField]
    private List<CardDraftRarityBucketState> _buckets;
    [SerializeField]
    private CardDraftRarityBucketData _lastBucket;
    public bool AllBucketsEmpty
    {
        get
        {
            // An empty list counts as all empty, which is the normal case once CleanStates has
            // removed every drained state.
            bool allBucketsEmpty = true;
            foreach (CardDraftRarityBucketState bucketState in this._buckets)
                allBucketsEmpty &= bucketState.IsEmpty;
            return allBucketsEmpty;
        }
    }

    public CardDraftRarityBucket()
    {
        this._buckets = new List<CardDraftRarityBucketState>();
    }

    public CardDraftRarityBucket CopyFrom(CardDraftRarityBucket bucketSrc)
    {
        this._buckets.Clear();
        // Each state is copied so that popping from the copy leaves the source's remaining
        // rarities untouched.
        foreach (CardDraftRarityBucketState bucket in bucketSrc._buckets)
            this._buckets.Add(bucket.Copy());
        this._lastBucket = bucketSrc._lastBucket;
        return this;
    }

    public CardDraftRarityBucket Copy() => new CardDraftRarityBucket().CopyFrom(this);

    public void AddBucketData(List<CardDraftRarityBucketData> bucketData)
    {
        if (bucketData == null)
        {
            Log.Error(LogGroups.Gameplay, "Cannot init CardDraftRarityBucket with null data.");
        }
        else
        {
            foreach (CardDraftRarityBucketData data in bucketData)
                this._buckets.Add(new CardDraftRarityBucketState(data));
            // Appends to any existing states instead of replacing them; the final entry becomes
            // the fallback bag used once everything is drawn.
            this._lastBucket = bucketData[bucketData.Count - 1];
        }
    }

    public CollectableRarity Pop()
    {
        // If the last data holds no rarities, the added state is itself empty, so the search below
        // finds nothing and Common is returned with an error.
        if (this.AllBucketsEmpty)
            this._buckets.Add(new CardDraftRarityBucketState(this._lastBucket));
        CardDraftRarityBucketState cardDraftRarityBucketState = null;
        foreach (CardDraftRarityBucketState bucket in this._buckets)
        {
            if (!bucket.IsEmpty)
            {
                cardDraftRarityBucketState = bucket;
                break;
            }
        }
        if (cardDraftRarityBucketState == null)
        {
            Log.Error(LogGroups.Gameplay, "Cannot find non-empty CardBucketState.");
            return CollectableRarity.Common;
        }
        CollectableRarity collectableRarity = cardDraftRarityBucketState.Pop();
        // Removes the bag just drained, keeping the list free of empty states between calls.
        this.CleanStates();
        return collectableRarity;
    }

    public void CleanStates() => this._buckets.RemoveAll(bucket => bucket.IsEmpty);
}
