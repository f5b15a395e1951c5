/*
 * Holds the designer settings for a run split into regions: reward pools, region mutators, node
 * upgrades, difficulty tiers and settings keyed by battles completed. It also holds the node
 * distance entries of the initial, selectable and final regions. NodeDistanceData joins these
 * region lists into one combined list the first time it is read, or again if it is empty, and
 * caches it in a field that is not serialized. The nested classes are plain serialized records
 * exposed through read-only properties.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

[System.Serializable]
public class RegionRunData
{
    [SerializeField] private bool isRegionRun;
    [SerializeField] private bool skipInitialRegion;

    [SerializeField] private List<RegionRunNodeData> initialRewards = new List<RegionRunNodeData>();
    [SerializeField] private List<RegionRunNodeData> centralRewards = new List<RegionRunNodeData>();
    [SerializeField] private List<RegionRunNodeData> majorRewards = new List<RegionRunNodeData>();
    [SerializeField] private List<RegionRunNodeData> minorRewards = new List<RegionRunNodeData>();
    [SerializeField] private List<RegionMutatorData> regionMutators = new List<RegionMutatorData>();
    [SerializeField] private List<RegionNodeUpgradeData> regionNodeUpgrades = new List<RegionNodeUpgradeData>();

    [SerializeField] private RegionData initialRegion = new RegionData();
    [SerializeField] private List<RegionData> selectableRegions= new List<RegionData>();
    [SerializeField] private RegionData finalRegion = new RegionData();

    [SerializeField] [FormerlySerializedAs("runDistanceMutators")]
    private List<RunDistanceConfigurationData> runDistanceConfiguration = new List<RunDistanceConfigurationData>();
    [SerializeField] private List<DifficultyTierData> difficultyTiers = new List<DifficultyTierData>();
    /// <summary>
    /// Private and without SerializeField, so it is not saved and is rebuilt from the region lists
    /// after loading.
    /// </summary>
    private RunData.NodeDistanceDataList generatedNodeDistanceData;
    
 
    public bool SkipInitialRegion => skipInitialRegion;
    public List<RegionRunNodeData> InitialRewards => initialRewards;
    public List<RegionRunNodeData> CentralRewards => centralRewards;
    public List<RegionRunNodeData> MajorRewards => majorRewards;
    public List<RegionRunNodeData> MinorRewards => minorRewards;
    public List<RegionMutatorData> RegionMutators => regionMutators;
    public List<RegionNodeUpgradeData> RegionNodeUpgrades => regionNodeUpgrades;
    public List<DifficultyTierData> DifficultyTiers => difficultyTiers;
    public List<RunDistanceConfigurationData> RunDistanceMutators => runDistanceConfiguration;

    public int NumSelectableRegions => selectableRegions.Count;
    public bool IsRegionRun => isRegionRun;
    public RunData.NodeDistanceDataList NodeDistanceData
    {
        get
        {
            // The check makes generation lazy; an empty result is rebuilt on each read.
            if (generatedNodeDistanceData == null || generatedNodeDistanceData.Count == 0)
            {
                GenerateNodeDistanceDataListIfNecessary();     
            }
            return generatedNodeDistanceData;
        }
    }

    /// <summary>
    /// Rebuilds the list on every call, whatever its current state. With 2 initial entries,
    /// selectable regions of 3 and 1, and 2 final entries, the result holds 2+3+1+2+1 = 9 entries.
    /// </summary>
    public void GenerateNodeDistanceDataListIfNecessary()
    {
        generatedNodeDistanceData = new RunData.NodeDistanceDataList();

        foreach (NodeDistanceData initialNodeDistanceData in initialRegion.NodeDistanceData)
        {
            generatedNodeDistanceData.Add(initialNodeDistanceData);
        }
        // Selectable regions are appended in list order after the initial region.
        foreach(RegionData selectableRegion in selectableRegions)
        {
            foreach (NodeDistanceData distanceData in selectableRegion.NodeDistanceData)
            {
                generatedNodeDistanceData.Add(distanceData);
            }
        }

        foreach (NodeDistanceData finalNodeDistanceData in finalRegion.NodeDistanceData)
        {
            generatedNodeDistanceData.Add(finalNodeDistanceData);
        }

        // Appends the final region's last entry a second time, so the final region needs at least
        // one entry or the index throws.
        generatedNodeDistanceData.Add(finalRegion.NodeDistanceData[finalRegion.NodeDistanceData.Length - 1]);
    }

    [System.Serializable]
    public class RegionData
    {
        public RunData.NodeDistanceDataList NodeDistanceData => nodeDistanceData;
        [SerializeField] private RunData.NodeDistanceDataList nodeDistanceData = new RunData.NodeDistanceDataList();

    }

    [System.Serializable]
    public class RegionMutatorData
    {
        public ScenarioData Scenario => scenario;
        public List<MutatorData> Mutators => mutators;

        [SerializeField] private ScenarioData scenario;
        [SerializeField] private List<MutatorData> mutators = new List<MutatorData>();
    }

    [System.Serializable]
    public class RegionNodeUpgradeData
    {
        /// <summary>
        /// Pairs a node with the node it is upgraded to.
        /// </summary>
        public MapNodeData SourceNode => sourceNode;
        public MapNodeData UpgradeNode => upgradedNode;


        [SerializeField] private MapNodeData sourceNode;
        [SerializeField] private MapNodeData upgradedNode;

    }

    [System.Serializable]
    public class DifficultyTierData
    {
        public int DifficultyTier => difficultyTier;
        public List<MutatorData> AdditionalMutators => additionalMutators;
        public List<DifficultyTierScenarioReplacementData> ScenarioReplacements => scenarioReplacements;

        public UnlockCriteria GetUnlockCriteria()
        {
            return unlockData;
        }

        [SerializeField] private int difficultyTier;
        [SerializeField] private List<MutatorData> additionalMutators = new List<MutatorData>();
        [SerializeField] private List<DifficultyTierScenarioReplacementData> scenarioReplacements = new List<DifficultyTierScenarioReplacementData>();
        [SerializeField]
        private UnlockCriteria unlockData = new UnlockCriteria();
    }

    [System.Serializable]
    public class DifficultyTierScenarioReplacementData
    {
        public ScenarioData SourceScenario => sourceScenario;
        public ScenarioData ReplacementScenario => replacementScenario;

        [SerializeField] private ScenarioData sourceScenario;
        [SerializeField] private ScenarioData replacementScenario;
    }

    [System.Serializable]
    public class RunDistanceConfigurationData
    {
        /// <summary>
        /// Ties mutators, a treasure character override and trials to a count of completed battles.
        /// </summary>
        public int NumBattlesCompleted => numBattlesCompleted;
        public List<MutatorData> Mutators => mutators;
        public CharacterData TreasureCherubOverride => treasureCherubOverride;
        public TrialDataList AvailableTrials => availableTrials;

        [SerializeField] private int numBattlesCompleted;
        [SerializeField] private List<MutatorData> mutators = new List<MutatorData>();
        
        [SerializeField] private CharacterData treasureCherubOverride;
        [SerializeField] private TrialDataList availableTrials;
    }
}
