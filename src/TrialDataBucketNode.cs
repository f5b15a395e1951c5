/*
 * Bucket entry that keeps a trial's ID, which is serialized, and a cached trial reference, which
 * is not. When the cache is empty, it resolves the trial again by ID through AllGameData.
 */
using System;
using UnityEngine;

[Serializable]
public sealed class TrialDataBucketNode : IBucketNode<TrialData>
{
	[SerializeField]
	private string id;

	private TrialData _trialData;

	public TrialData GetTrialData(AllGameData allGameData)
	{
		return this._trialData ?? (this._trialData = allGameData.FindTrialData(this.id));
	}

	public TrialDataBucketNode(TrialData data)
	{
		this._trialData = data;
		this.id = data.GetID();
	}
}
