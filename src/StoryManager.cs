/*
 * Runs the ink story and connects it to save data. On Start it initializes its InkWriter with the
 * master story file from the balance data, builds the state inspector, and registers itself with
 * the dependency injector. The save and relic managers arrive later through NewProviderAvailable,
 * and the inspector is initialized once both are present. Choice selection, event display and run
 * resets pass through here, so the ink state and the save record change together. Static helpers
 * gather the cards and relics that story rewards reference.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using Ink.Runtime;
using Malee;
using LansaLix;
using LansaLix.Loading;
using LansaLix.Logging;
using UnityEngine;

public class StoryManager : MonoBehaviour, IProvider, IClient
{
    #region Member Varibles
    
    [SerializeField] private AllGameData _allGameData = null;
    [SerializeField] private List<CardUpgradeMaskData> _inkStateInspectorFilters;
    [SerializeField] private List<SpellMergeRewardData> _inkSpellMergeRewards;

    private SaveManager _saveManager = null;
    private RelicManager _relicManager = null;
    private InkStateInspector _stateInspector = null;

    #endregion
    #region Public Accessors
    
    private RewardDataList StoryRewardList
    {
        get { return _allGameData.GetStoryRewardList(); }
    }
    public InkWriter InkWriter { get; private set; }
	public TextAsset MasterStoryFile { get { return _allGameData.GetBalanceData().MasterStoryFile; } }
    public InkStateInspector StateInspector { get { return _stateInspector; } }
    
    #endregion

    #region Monobhavior
    
	private void Start()
	{
        Initialize();
        // Initialize runs first, so InkWriter and the state inspector exist before this object is
        // registered as a provider.
        DepInjector.AddProvider(this);
	}

	private void OnDestroy()
	{
        DepInjector.Remove<StoryManager>(this);
	}
    
    #endregion
    
    #region Public Functions
    
    public void ShowEvent(StoryEventData storyData)
	{
		_saveManager.GetStoryRecord().ShowEvent(storyData);
	}

    /// <summary>
    ///   Remember that this has been selected, so we can track seen dialogue.
    ///   Also selects it in the Ink story.
    /// </summary>
    public void SelectChoice(Choice choice)
    {
        // The ink story advances first, and then the choice is recorded as seen in save data.
        InkWriter.SelectChoice(choice.index);
        _saveManager.SetStoryChoiceSeen(choice);
    }

    public void ResetRun()
    {
        // Clears only the per-run counts and keeps the totals across runs. The ink state then
        // restarts from the master file.
        _saveManager.GetStoryRecord().ResetRun();
        InkWriter.Reset(MasterStoryFile);
    }

    public void LoadCurrent()
    {
        if (InkWriter != null)
        {
            InkWriter.Load();
        }
    }
    
    #endregion

    #region Functions

    /// <summary>
    /// A linear search of the story reward list by asset name, where the first match wins. Null
    /// entries are logged and skipped, and a null or empty id returns null without searching.
    /// </summary>
    public RewardData GetAuthoredReward(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }
        
        for (int i = 0; i < StoryRewardList.Rewards.Count; i++)  
        {
            if (StoryRewardList.Rewards[i] == null)
            {
                Log.Error(LogGroups.Ink, "Found NULL StoryReward item in StoryRewardList.");
                continue;
            }

            if (StoryRewardList.Rewards[i].name.Equals(id))
            {
                return StoryRewardList.Rewards[i];
            }
        }

        return null;
    }

    public List<CardData> CollectAllStoryCards()
    {
        return CollectAllStoryCards(StoryRewardList);
    }

    public static List<CardData> CollectAllStoryCards(RewardDataList storyRewardList)
    {
        if (storyRewardList == null)
        {
            return new List<CardData>(0);
        }

        // The capacity assumes about one card per reward, but spell merge rewards can add more.
        List<CardData> storyCards = new List<CardData>(storyRewardList.Rewards.Count);
        foreach (RewardData reward in storyRewardList.Rewards)
        {
            CollectCardDatasReferencedByReward(reward, storyCards);
        }
        return storyCards;
    }

    /// <summary>
    /// Checks the reward types in this order and stops at the first one that yields a card, adding
    /// that single card. Only a spell merge reward, tried last, adds several cards. Rewards of
    /// other types, and null, add nothing.
    /// </summary>
    public static void CollectCardDatasReferencedByReward(RewardData reward, List<CardData> cardDatasCollected)
    {
        CardData cardData = (reward as CardRewardData)?.GetCardData();
        if (cardData != null)
        {
            cardDatasCollected.Add(cardData);
            return; // Early out here if we found one.
        }

        cardData = (reward as ConvertCardRewardData)?.GetOutputCardData();
        if (cardData != null)
        {
            cardDatasCollected.Add(cardData);
            return; // Early out here if we found one.
        }

        cardData = (reward as BuildCardRewardData)?.GetCardData();
        if (cardData != null)
        {
            cardDatasCollected.Add(cardData);
            return; // Early out here if we found one.
        }

        cardData = (reward as GarfieldBoxesRewardData)?.GetSmallBoxCardData();
        if (cardData != null)
        {
            cardDatasCollected.Add(cardData);
            return; // Early out here if we found one.
        }

        var mergeReward = reward as SpellMergeRewardData;
        if (mergeReward != null)
        {
            cardDatasCollected.AddRange(mergeReward.GetAllCardData());
        }
    }

    [UsedImplicitly]
    public static List<RelicData> CollectAllStoryRelics(RewardDataList storyRewardList)
    {
        if (storyRewardList == null)
        {
            return new List<RelicData>(0);
        }

        List<RelicData> storyRelics = new List<RelicData>(storyRewardList.Rewards.Count);
        foreach (RewardData reward in storyRewardList.Rewards)
        {
            // Only RelicRewardData entries contribute; other reward types are skipped.
            RelicData relicData = (reward as RelicRewardData)?.GetRelicData();
            if (relicData != null)
            {
                storyRelics.Add(relicData);
            }
        }
        return storyRelics;
    }

    #endregion

    #region Providers

    public void NewProviderAvailable(IProvider newProvider)
    {
        DepInjector.MapProvider(newProvider, ref _saveManager);
        DepInjector.MapProvider(newProvider, ref _relicManager);

        // Runs on every new provider once both managers are mapped, so the inspector's Initialize
        // can be called more than once.
        if (_saveManager != null && _relicManager != null)
        {
            StateInspector.Initialize(_saveManager, _relicManager);
        }
    }

    public void NewProviderFullyInstalled(IProvider newProvider)
    {
    }

    public void ProviderRemoved(IProvider removeProvider)
    {
    }

    #endregion

    private void Initialize()
    {
        // Reuses an already assigned writer, otherwise takes the InkWriter on the same GameObject.
        if (InkWriter == null)
        {
            InkWriter = GetComponent<InkWriter>();
        }
        InkWriter.Initialize(MasterStoryFile);

        // Created only once, so repeated Initialize calls keep the same inspector.
        _stateInspector ??= new InkStateInspector(_inkStateInspectorFilters, _inkSpellMergeRewards);
    }
}
