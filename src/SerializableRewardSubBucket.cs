/*
 * Pairs a reward id with a serialized MapNodeBucket and passes file loading on to that bucket,
 * returning its result.
 */
using UnityEngine;

[System.Serializable]
public class SerializableRewardSubBucket : IFromFileLoadable
{
    [SerializeField] public string rewardId;
    [SerializeField] public MapNodeBucket bucket;

    public bool LoadFromFile(AllGameData allGameData, SaveManager saveManager)
    {
        return bucket.LoadFromFile(allGameData, saveManager);
    }
}
