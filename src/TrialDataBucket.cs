/*
 * Draws trials at random without replacement from a named list and refills from the full list once
 * every entry has been drawn. Setup must run before Pop. SetAllGameData supplies the lookup that
 * nodes use when their cached trial is missing, as after deserialization.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public sealed class TrialDataBucket : IBucketState<TrialDataList, TrialData>
{
	public string ListName
	{
		get
		{
			return this.listName;
		}
	}

	public bool IsEmpty
	{
		get
		{
			List<TrialDataBucketNode> bucket = this._bucket;
			return bucket == null || bucket.Count <= 0;
		}
	}

	public void Setup(TrialDataList bucketData)
	{
		this.listName = bucketData.ListName;
		this._originalBucket = new List<TrialDataBucketNode>(bucketData.TrialsData.Length);
		foreach (TrialData data in bucketData.TrialsData)
		{
			this._originalBucket.Add(new TrialDataBucketNode(data));
		}
		// A separate list so Pop can remove from it while the original keeps every node.
		this._bucket = new List<TrialDataBucketNode>(this._originalBucket);
	}

	public void SetAllGameData(AllGameData allGameData)
	{
		this.allGameData = allGameData;
	}

	public TrialData Pop()
	{
		if (this.IsEmpty)
		{
			// The refill happens on the call that finds the bucket empty, so a list of 3 yields
			// each trial once over 3 pops and starts over on the 4th.
			this._bucket = new List<TrialDataBucketNode>(this._originalBucket);
		}
		// Drawn from the trials random stream.
		int index = RandomManager.Range(0, this._bucket.Count, RngId.Trials);
		TrialData trialData = this._bucket[index].GetTrialData(this.allGameData);
		this._bucket.RemoveAt(index);
		return trialData;
	}

	[SerializeField]
	private string listName;

	[SerializeField]
	private List<TrialDataBucketNode> _bucket;

	[SerializeField]
	private List<TrialDataBucketNode> _originalBucket;

	private AllGameData allGameData;
}
