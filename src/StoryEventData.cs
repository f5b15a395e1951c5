/*
 * Defines one story event as an asset: the ink story and knot it plays, the addressable prefab it
 * shows, and the gates that can be queried before offering it. The gates cover a distance window,
 * an excluded mutator, the unlocked class count, covenant and clan levels, DLC flags, a run count
 * and a ticket count. It also lists the rewards the event may grant, which serve reward lookup by
 * index and card collection through StoryManager. For asset loading it hands out owner objects
 * that each wrap one prefab reference.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TMPro;
using UnityEngine.Serialization;
using LansaLix;
using UnityEngine.AddressableAssets;

[CreateAssetMenu(fileName = "StoryEventData", menuName = "Hades/" + nameof(StoryEventData), order = 2107)]
public sealed class StoryEventData : GameData, IRewardGiver, ICheatSearchable, IAddressableAssetOwner, IAssetKey
{
	[Header(nameof(StoryEventData))]
	[SerializeField] private string storyId = null;
	[SerializeField] private string knotName = null;
	[SerializeField, AssertNotNull] private AssetReferenceGameObject eventPrefab = null;
	[SerializeField] private AssetReferenceGameObject regionRunEventPrefabVariant = null;
	[SerializeField] private List<FollowupEventData> followupEvents = null;
	[SerializeField, Range(0, 10)] private int covenantLevelRequired = 0;
	[SerializeField] private bool allClassesNeededToShow = false;
	[SerializeField, Range(1, 10)] private int numRunsCompletedToSee = 1;
	[SerializeField, Range(0, 100)] private int priorityTicketCount = 1;
	[SerializeField] private int minDistanceAllowed = 0;
	[SerializeField] private int maxDistanceAllowed = 0;
    [SerializeField] private List<StoryEventData> excludingEventData = new List<StoryEventData>();
	[SerializeField] private MutatorData excludedMutator = null;
	[SerializeField, Range(1, 6)] private int numClassesNeededToShow = 1;
    [SerializeField, Range(1, 10)] private int mainClanLevelRequired = 1;
    [SerializeField, Range(1, 10)] private int alliedClanLevelRequired = 1;

    [SerializeField]
    private DLC associatedDLC;
    [SerializeField]
    private bool requireDlcModeActive;

    [SerializeField]
    private bool predetermineRandomRelicsToRemove;
    public string StoryId => storyId;
	public string KnotName => knotName;

	[SerializeField] private List<RewardData> possibleRewards = new List<RewardData>();

	public bool UseSpeechBubble => false;

    [SerializeField] private string designContributor = string.Empty;
    public string DesignContributor => designContributor;
	
    /// <summary>
    /// Both bounds are inclusive. With the defaults of 0 and 0, only distance 0 passes.
    /// </summary>
    public bool IsDistanceValid(int distance)
    {
        return distance >= minDistanceAllowed && distance <= maxDistanceAllowed;
    }

	/// <summary>
	/// With no excluded mutator, every mutator list passes. Otherwise, any mutator whose relic data
	/// ID equals the excluded mutator's ID rejects the event.
	/// </summary>
	public bool IsValidGivenMutators(IReadOnlyList<MutatorState> mutators)
	{
		if (excludedMutator == null)
		{
			return true;
		}
		
		foreach (MutatorState mutatorState in mutators)
		{
			string mutatorDataId = mutatorState.GetRelicDataID();
			if (excludedMutator.GetID() == mutatorDataId)
			{
				return false;
			}
		}
		return true;
	}

    /// <summary>
    /// Counts the balance data's classes that are unlocked in this run, then compares that count
    /// against either the total class count or numClassesNeededToShow. With 5 classes and 3
    /// unlocked, a requirement of 2 passes, but the all-classes flag fails because 3 &lt; 5.
    /// </summary>
    public bool NumClassesUnlockedValid(SaveManager saveManager)
    {
        var unlockedClasses = saveManager.GetBalanceData().GetClassDatas().Where(c => saveManager.IsClassUnlockedInRun(c)).Count();
        var needUnlocked = allClassesNeededToShow ? saveManager.GetBalanceData().GetNumClasses() : numClassesNeededToShow;
        return unlockedClasses >= needUnlocked;
    }

    public bool CovenantLevelValid(SaveManager saveManager)
    {
        // Multiplayer runs skip the covenant check entirely.
        if(saveManager.IsMultiplayerRun())
        {
            return true;
        }
        return saveManager.GetAscensionLevel() >= covenantLevelRequired;
    }

    /// <summary>
    /// Both the main and the allied levels must reach their thresholds. With the default of 1 for
    /// each, the check passes at level 1.
    /// </summary>
    public bool ClanLevelsValid(SaveManager saveManager)
    {
        if (saveManager.GetMainClassLevelInRun() < mainClanLevelRequired) return false;
        if (saveManager.GetSubClassLevelInRun() < alliedClanLevelRequired) return false;

        return true;
    }

	public DLC DLC => associatedDLC;

    public bool RequireDLCModeActive => requireDlcModeActive;

    public bool PredetermineRandomRelicsToRemove => predetermineRandomRelicsToRemove;

    /// <summary>
    /// Null when the reference holds no GameObject asset, or when that object has no
    /// StoryEventAssetFrame.
    /// </summary>
    public StoryEventAssetFrame EventPrefab => (eventPrefab.Asset as GameObject).OrNull()?.GetComponent<StoryEventAssetFrame>();
	
	public bool HasRegionRunEventPrefabVariant => regionRunEventPrefabVariant != null && !regionRunEventPrefabVariant.IsNull();
	public StoryEventAssetFrame RegionRunEventPrefabVariant  => (regionRunEventPrefabVariant.Asset as GameObject).OrNull()?.GetComponent<StoryEventAssetFrame>();

	public List<FollowupEventData> FollowupEvents => followupEvents;

    public int NumRunsCompletedToSee => numRunsCompletedToSee;
    public int PriorityTicketCount => priorityTicketCount;

    public List<StoryEventData> ExcludingStoryEventData => excludingEventData;

	[SerializeField]
	private bool pinChoiceButtons;
	public bool PinChoiceButtons => pinChoiceButtons;

	/// <summary>
	/// Returns the first position of rewardData at or after startIndex, or -1 if it is absent. With
	/// rewards [A, B, A], passing A and 1 yields 2, which lets a caller step past earlier
	/// duplicates.
	/// </summary>
	public int GetPregeneratedRewardLocationIndex(RewardData rewardData, int startIndex = 0)
	{
		return possibleRewards.IndexOf(rewardData, startIndex);
	}

    public IEnumerable<RewardData> GetPossibleRewards()
    {
        return possibleRewards;
    }

    /// <summary>
    /// Uses the asset's data ID, so one ID names both the event and its reward giver.
    /// </summary>
    public string GetRewardGiverID()
    {
        return GetID();
    }

    public string Cheat_GetNameEnglish()
    {
        return knotName;
    }
    
	public static StoryEventData GetTestStory(string testStoryKnotName)
	{
        return new StoryEventData()
        {
            storyId = InkWriter.DEBUG_STORY_ID,
            knotName = testStoryKnotName,
        };
    }

    #region IAddressableAssetOwner Interface

    public string GetAssetKey()
    {
	    return name;
    }
    
    public void GetAddressableAssets(List<AssetReference> addressableAssets)
    {
	    
    }
    
    public void CollectReferencedCards(List<CardData> collected)
    {
	    foreach (RewardData reward in possibleRewards)
	    {
		    StoryManager.CollectCardDatasReferencedByReward(reward, collected);
	    }
    }

    /// <summary>
    /// Adds one owner per call, keyed by this asset's name. It adds the region-run variant when the
    /// run is a region run and a variant exists, and the main prefab otherwise. A null set is
    /// ignored.
    /// </summary>
    public void CollectBackgroundPrefabOwners(bool isRegionRun, HashSet<IAddressableAssetOwner> owners)
    {
	    if (owners == null)
	    {
		    return;
	    }
	    
	    if (isRegionRun && HasRegionRunEventPrefabVariant)
	    {
		    owners.Add(new StoryEventAddressableOwner(this.name, regionRunEventPrefabVariant));    
		    return;
	    }
	    
	    owners.Add(new StoryEventAddressableOwner(this.name, eventPrefab));
    }

    /// <summary>
    /// Wraps a single prefab reference under a name so that it can be collected as its own asset
    /// owner. A null reference adds nothing.
    /// </summary>
    public class StoryEventAddressableOwner : IAddressableAssetOwner, IAssetKey
    {
	    public AssetReference assetReference;
	    public string name = string.Empty;
	    
	    public StoryEventAddressableOwner(string setName, AssetReference setAssetReference)
	    {
		    name = setName;
		    assetReference = setAssetReference;
	    }
        
	    public void GetAddressableAssets(List<AssetReference> addressableAssets)
	    {
		    if (assetReference != null)
		    {
			    addressableAssets.Add(assetReference);    
		    }
	    }

	    public string GetAssetKey()
	    {
		    return name;
	    }
    }
    
    #endregion
}
