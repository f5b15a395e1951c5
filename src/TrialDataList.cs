/*
 * Asset holding a named array of trials, exposed through getters that TrialDataBucket.Setup reads
 * to build its nodes.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "TrialDataList", menuName = "Hades/TrialDataList", order = 2216)]
public sealed class TrialDataList : ScriptableObject, IBucketNode<TrialData>
{
	public string ListName
	{
		get
		{
			return this.listName;
		}
	}

	public TrialData[] TrialsData
	{
		get
		{
			return this.trialDatas;
		}
	}

	[SerializeField]
	private string listName;

	[SerializeField]
	private TrialData[] trialDatas;
}
