/*
 * Offers a mutator through the relic reward path, with the mutator serving as the relic data. The
 * mutator is stored as an ID by SetIdFromData and resolved again by LoadFromFile. Hidden mutators
 * show no floating reward, and a grant without a deck screen adds the mutator as a relic.
 */
using LansaLix.Analytics;
using LansaLix.Logging;
using UnityEngine;

// Rewards a mutator.
public sealed class MutatorRewardData : RelicRewardData
{
    [Header("Mutator Reward Data - IGNORE THE ABOVE RELIC REWARD DATA")]
    [SerializeField] private MutatorData  _mutatorData;
    /// <summary>
    /// The ID used both for loading and for RNG determinism; it is empty until SetIdFromData copies
    /// it from the data.
    /// </summary>
    [SerializeField] [HideInInspector] private string      _mutatorDataId = "";

    public override RelicData GetRelicData()
    {
        return _mutatorData;
    }

    public override string GetRngDeterminismID()
    {
        return _mutatorDataId;
    }

    public override bool IsCompendiumAccesible => false;

    public override FloatingRewardUI.Data GetFloatingReward()
    {
        // Don't show the relic icon if this is a hidden mutator: 
        if (_mutatorData.IsHidden)
        {
            return null;
        }

        return base.GetFloatingReward();
    }

    /// <summary>
    /// Takes only the pool data; a pool item that is not a MutatorData leaves the field null. The
    /// sprite and cost overrides are ignored.
    /// </summary>
    public override void SetDataFromPool<T>(T poolData, Sprite poolSprite, int[] costsOverride)
    {
        _mutatorData = poolData as MutatorData;
    }

    /// <summary>
    /// Returns false when the stored ID matches no mutator in the loaded game data.
    /// </summary>
    public override bool LoadFromFile(AllGameData allGameData, SaveManager saveManager)
    {
        _mutatorData = allGameData.FindMutatorData(_mutatorDataId);

        return _mutatorData != null;
    }
    
    public override void SetIdFromData()
    {
        _mutatorDataId = _mutatorData.GetID();
    }

    protected override void OnGrantRewardNoDeckScreen(GrantParams grantParams, RelicData relicData)
    {
        grantParams.coreGameManagers.GetSaveManager().AddRelic(relicData);
        
        // Reported with the EndlessMutator type name for analytics.
        grantParams.rewardGrantedCallback?.Invoke(new GrantResult(GetRelicData().GetID(), GetRelicData().GetAssetKey(), "EndlessMutator"));
        grantParams.interactionCompleteCallback?.Invoke();
    }

    /// <summary>
    /// Overridden to do nothing, so showing a mutator marks nothing as discovered here.
    /// </summary>
    public override void MarkDiscoveredWhenVisible(MetagameSaveData metagameSave)
    {
    }

}
