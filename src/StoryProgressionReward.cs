/*
 * Serializable reward description made of a reward type and two parameter fields, a train and a
 * room. The getters return these as stored, and nothing here checks which parameter is filled for
 * a given type.
 */
using System;
using UnityEngine;

[Serializable]
public sealed class StoryProgressionReward
{
	// ----------------------------------------
	// Field
	// ----------------------------------------

	[SerializeField] private StoryProgressionRewardType rewardType;
	[SerializeField] private TrainData paramTrain;
	[SerializeField] private RoomData paramRoom;

	// ----------------------------------------
	// Member Methods
	// ----------------------------------------
	
	public StoryProgressionRewardType GetRewardType()
	{
		return this.rewardType;
	}

	// Train
	
	public TrainData GetParamTrain()
	{
		return this.paramTrain;
	}

	// Room

	public RoomData GetParamRoom()
	{
		return this.paramRoom;
	}
}
