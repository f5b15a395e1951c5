/*
 * Drives an Ink story for story events and turns special story lines into game actions. BeginStory
 * seeds the random streams from the knot name, jumps to the knot and calls AdvanceStory.
 * AdvanceStory pulls one line at a time and either hands it to the registered reader or, when it
 * starts with the command prefix, runs the matching handler from a name-to-delegate table. A
 * handler's boolean result decides whether the story keeps advancing at once or waits for a reward
 * screen or grant callback to call AdvanceStory later. The story state is saved through the save
 * manager when the story finishes, and loaded from it on Initialize.
 */
#define LANSALIX_LOGGING_ENABLED

using Ink.Runtime;
using LansaLix;
using LansaLix.Loading;
using LansaLix.Logging;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Registers itself with DepInjector both as a client, to receive managers, and as a provider, so
/// other code can reach it.
/// </summary>
public sealed class InkWriter : MonoBehaviour, IProvider, IClient
{
    /// <summary>
    /// Source of the story character table, card data and relic data used to resolve names written
    /// in the Ink text.
    /// </summary>
    [SerializeField] private AllGameData allGameData;

    public static readonly string DEBUG_STORY_ID = "DEBUG_STORY";
    public static readonly string CHAMPION_ID = "CHAMPION";

    /// <summary>
    /// The single live Ink runtime, shared by every story event; BeginStory only moves it to a new
    /// knot, so variables carry across events.
    /// </summary>
    private Story _currentStory;
    /// <summary>
    /// Receives content, choices and the finish report; it is cleared on finish so that stray
    /// AdvanceStory calls after that do nothing.
    /// </summary>
    private IInkReader _currentReader;
    /// <summary>
    /// Event being played; GrantReward, ShowRewards and GetStoryChoiceData read its pregenerated
    /// reward indices, knot name and relic flag, so BeginStory must set it before any of them run.
    /// </summary>
    private StoryEventData _currentStoryEventData;

    private StoryManager _storyManager;
    private SaveManager _saveManager;
    private ScreenManager _screenManager;
    private RelicManager _relicManager;
    private PlayerManager _playerManager;
    private StatusEffectManager _statusEffectManager;
    private AllGameManagers _allGameManagers;

    private Dictionary<string, StoryCharacterData> _charactersById;
    /// <summary>
    /// Built on first access from allGameData and kept for the component's lifetime, so characters
    /// added to the data later are not seen.
    /// </summary>
    private Dictionary<string, StoryCharacterData> CharactersById
    {
        get
        {
            return _charactersById ?? (_charactersById = allGameData.GetStoryCharacterDatasById());
        }
    }

    /// <summary>
    /// A command line has the form prefix, name, optional colon, then comma-separated arguments,
    /// for example "&gt;&gt;&gt;GIVE_REWARD: SomeReward, 2".
    /// </summary>
    private static readonly string COMMAND_PREFIX = ">>>";
    private static readonly string COMMAND_DELIMITER = ":";
    private static readonly char COMMAND_ARG_DELIMITER = ',';
    private const string GIVE_REWARD_COMMAND = "GIVE_REWARD";
    private const string TRIGGER_ACHIEVEMENT_COMMAND = "TRIGGER_ACHIEVEMENT";
    private const string REMOVE_CARD_COMMAND = "REMOVE_CARD";
    private const string REMOVE_RELIC_COMMAND = "REMOVE_RELIC";
    private const string SHOW_REWARDS_COMMAND = "SHOW_REWARDS";
    private const string DAMAGE_TRAIN_COMMAND = "DAMAGE_TRAIN";
    private const string HEAL_TRAIN_COMMAND = "HEAL_TRAIN";
    private const string TAKE_GOLD_COMMAND = "TAKE_GOLD";
    private const string GRANT_GOLD_COMMAND = "GRANT_GOLD";
    private const string REMOVE_PREDETERMINED_RANDOM_RELIC = "REMOVE_PREDETERMINED_RANDOM_RELIC";
    private const string REMOVE_RANDOM_RELIC = "REMOVE_RANDOM_RELIC";
    private const string SET_CHOSEN_TO_FIGHT_TFB_COMMAND = "SET_CHOSEN_TO_FIGHT_TFB";



    /// <summary>
    /// Returns true when AdvanceStory should continue straight to the next line, and false when the
    /// story must pause until something else calls AdvanceStory.
    /// </summary>
    private delegate bool InkCommandDelegate(string[] args);

    /// <summary>
    /// Rewards reported to the reader on finish and shown by ShowRewards; BeginStory and
    /// ShowRewards clear it.
    /// </summary>
    private List<RewardData> _rewards = new List<RewardData>();

    private Dictionary<string, InkCommandDelegate> _allInkCommands = new Dictionary<string, InkCommandDelegate>();

    /// <summary>
    /// Maps a choice id to the relic that choice would remove, filled while building choice data
    /// and read by the REMOVE_PREDETERMINED_RANDOM_RELIC command.
    /// </summary>
    Dictionary<string, RelicState> PredeterminedRandomRelicsToRemove = new Dictionary<string, RelicState>();



    /// <summary>
    /// The command table is filled here and not in a field initializer because the delegates bind
    /// to instance methods.
    /// </summary>
    private void Awake()
    {
        DepInjector.AddClient(this);
        DepInjector.AddProvider(this);
        SetupInkCommands();
    }

    private void OnDestroy()
    {
        // Unregisters so that DepInjector stops handing this destroyed component to other code.
        DepInjector.Remove<InkWriter>(this);
    }

    // Public
    public void Initialize(TextAsset masterStoryFile)
    {
        // The story must exist before Load, which writes saved state into it; the save manager
        // must already be mapped by then.
        CreateStory(masterStoryFile);
        Load();
    }

    /// <summary>
    /// An empty or missing saved state leaves the freshly created story at its start.
    /// </summary>
    public void Load()
    {
        string currentStoryState = _saveManager.GetStoryState();
        if (!string.IsNullOrEmpty(currentStoryState))
            _currentStory.state.LoadJson(currentStoryState);
    }

    /// <summary>
    /// Requires Initialize or Reset to have created the story; the reader becomes active here and
    /// stays active until the story finishes.
    /// </summary>
    public void BeginStory(StoryEventData storyData, IInkReader reader)
    {
        if (_currentStory == null)
        {
            Log.Warning(LogGroups.Ink, "Trying to AdvanceStory in InkWriter when no story has been created", LogOptions.None);
            return;
        }

        // Both streams are reset from fixed hashes, so a given knot produces the same rewards and
        // Ink random results each time it is started.
        RandomManager.ResetRng(RngId.Rewards, RandomManager.GetMurmurHash("story"));
        RandomManager.ResetRng(RngId.StoryEvents, RandomManager.GetMurmurHash(storyData.KnotName));
        // Ink's own random functions draw from this seed, tying them to the StoryEvents stream
        // just reset.
        _currentStory.state.SetSeed(RandomManager.Range(0, int.MaxValue, RngId.StoryEvents));

        _currentStoryEventData = storyData;
        // Jumps to the knot named by the event; the knot must exist in the compiled story.
        _currentStory.ChoosePathString(storyData.KnotName);
        _currentReader = reader;

        // Rewards from a previous event are dropped so they are neither shown nor reported again.
        _rewards.Clear();

        // Ink external functions are bound to the current story before any line runs, because
        // lines evaluated by the first AdvanceStory may call them.
        _storyManager.StateInspector.BindInkMethods(_currentStory);
        _storyManager.ShowEvent(storyData);

        AdvanceStory();
    }

    public void Reset(TextAsset masterStoryFile)
    {
        _currentStory = null;
        CreateStory(masterStoryFile);
        PredeterminedRandomRelicsToRemove.Clear();
    }

    /// <summary>
    /// Processes exactly one step: one line of text, one choice set or the end, and recurses only
    /// after a command whose handler returns true.
    /// </summary>
    public void AdvanceStory()
    {
        if (_currentStory == null)
        {
            Log.Warning(LogGroups.Ink, "Trying to AdvanceStory in InkWriter when no story has been created", LogOptions.None);
            return;
        }

        if (_currentReader == null)
        {
            Log.Debug(LogGroups.Ink, "Trying to AdvanceStory in InkWriter when no reader has been registered.", LogOptions.None);
            return;
        }

        // If the event screen was closed, for example by a reward flow, advancing stops silently
        // and the reader stays registered.
        if (!_screenManager.GetScreenActive(ScreenName.StoryEvent))
        {
            Log.Debug(LogGroups.Ink, "Trying to AdvanceStory in InkWriter when the story event screen is no longer active.", LogOptions.None);
            return;
        }

        if (_currentStory.canContinue)
        {
            // Continue returns the next line including its trailing newline, hence the trim before
            // prefix and speaker checks.
            string storyText = _currentStory.Continue();
            storyText = storyText.Trim();

            // Runs before the command check, so a line that starts with a known character id and a
            // colon loses that prefix even if the rest is a command.
            StoryCharacterData storyCharacterData = ExtractSpeaker(ref storyText);

            // A command line is never shown to the reader; if its name is empty or its handler
            // returns false, the method returns without further action and the story waits.
            if (storyText.StartsWith(COMMAND_PREFIX))
            {
                string command = ParseCommandName(storyText);
                List<string> args = ParseCommandArgs(storyText);

                if (!string.IsNullOrEmpty(command))
                {
                    // Example: ">>>GRANT_GOLD: 50" returns true, so the next line is processed
                    // immediately in the same call chain.
                    if (HandleCommand(command, args.ToArray()))
                    {
                        AdvanceStory();
                        return;
                    }
                }
            }
            else
            {
                // The reader is expected to call AdvanceStory or SelectChoice when it is ready for
                // more.
                _currentReader.OnContentReady(storyText, storyCharacterData, _currentStory.currentTags, _currentStory.currentChoices);
                return;
            }
        }
        else if (_currentStory.currentChoices.Count > 0)
        {
            // Ink choices are wrapped with relic predictions and state data before the reader sees
            // them.
            _currentReader.OnChoicesPresented(GetStoryChoiceData(_currentStory.currentChoices));
            return;
        }
        else
        {
            // The story has neither text nor choices left: the collected rewards are reported,
            // state is saved, and the reader is dropped.
            _currentReader.OnStoryFinished(_rewards);
            _saveManager.SetStoryState(_currentStory.state.ToJson());
            _currentReader = null;
            return;
        }
    }

    /// <summary>
    /// Assumes a story exists; unlike the other public methods, it has no null guard.
    /// </summary>
    public void SaveCurrentStory()
    {
        _saveManager.SetStoryState(_currentStory.state.ToJson());
    }

    /// <summary>
    /// The index refers to the position in the story's current choice list as passed to
    /// OnChoicesPresented.
    /// </summary>
    public void SelectChoice(int choiceIndex)
    {
        if (_currentStory == null)
        {
            Log.Warning(LogGroups.Ink, "Trying to ChooseChoice in InkWriter when no story has begun", LogOptions.None);
            return;
        }

        _currentStory.ChooseChoiceIndex(choiceIndex);

        AdvanceStory();
    }

    /// <summary>
    /// Returns default(T) when there is no story or the variable is not set; the cast unboxes, so a
    /// T that differs from the stored type throws.
    /// </summary>
    public T GetVariable<T>(string variableName)
    {
        if (_currentStory == null || _currentStory.variablesState[variableName] == null)
        {
            return default(T);
        }
        return (T)_currentStory.variablesState[variableName];
    }

    /// <summary>
    /// Calls made before a story exists are ignored silently.
    /// </summary>
    public void SetVariable<T>(string variableName, T value)
    {
        if (_currentStory == null)
        {
            return;
        }

        _currentStory.variablesState[variableName] = value;
    }

    // IProvider
    public void NewProviderAvailable(IProvider newProvider)
    {
        // Each incoming provider is offered to every dependency field in turn, so managers can
        // arrive in any order.
        DepInjector.MapProvider(newProvider, ref _saveManager);
        DepInjector.MapProvider(newProvider, ref _storyManager);
        DepInjector.MapProvider(newProvider, ref _screenManager);
        DepInjector.MapProvider(newProvider, ref _relicManager);
        DepInjector.MapProvider(newProvider, ref _playerManager);
        DepInjector.MapProvider(newProvider, ref _statusEffectManager);
        DepInjector.MapProvider(newProvider, ref _allGameManagers);
    }
    public void NewProviderFullyInstalled(IProvider newProvider) { }
    public void ProviderRemoved(IProvider removeProvider) { }
    public void NewProviderFullyInitialized(IProvider initProvider) { }

    // Private
    private void CreateStory(TextAsset masterStoryFile)
    {
        // Parses the compiled Ink JSON held in the text asset.
        _currentStory = new Story(masterStoryFile.text);
        // Uses a fixed hash so that every new story gets the same initial seed.
        RandomManager.ResetRng(RngId.StoryEvents, RandomManager.GetMurmurHash("CreateStory"));
        _currentStory.state.SetSeed(RandomManager.Range(0, int.MaxValue, RngId.StoryEvents));
    }

    /// <summary>
    /// Called once from Awake; Dictionary.Add would throw if a name were registered twice.
    /// </summary>
    private void SetupInkCommands()
    {
        _allInkCommands.Add(GIVE_REWARD_COMMAND, GiveReward);
        _allInkCommands.Add(REMOVE_CARD_COMMAND, RemoveCard);
        _allInkCommands.Add(REMOVE_RELIC_COMMAND, RemoveArtifact);

        _allInkCommands.Add(DAMAGE_TRAIN_COMMAND, DamageTrain);
        _allInkCommands.Add(HEAL_TRAIN_COMMAND, HealTrain);

        _allInkCommands.Add(TAKE_GOLD_COMMAND, TakeGold);
        _allInkCommands.Add(GRANT_GOLD_COMMAND, GrantGold);

        _allInkCommands.Add(SHOW_REWARDS_COMMAND, ShowRewards);

        _allInkCommands.Add(REMOVE_RANDOM_RELIC, RemoveRandomRelic);
        _allInkCommands.Add(REMOVE_PREDETERMINED_RANDOM_RELIC, RemovePredeterminedRandomRelic);
        _allInkCommands.Add(SET_CHOSEN_TO_FIGHT_TFB_COMMAND, SetChosenToFightTfb);
    }

    /// <summary>
    /// Unknown names are logged and return true, so the story skips the line instead of stalling.
    /// </summary>
    private bool HandleCommand(string command, string[] args)
    {
        if (_allInkCommands.ContainsKey(command))
        {
            return _allInkCommands[command](args);
        }
        else
        {
            Log.Error(LogGroups.Ink, "Could not find InkCommand with name: " + command, LogOptions.None);
            return true;
        }
    }

    /// <summary>
    /// Example: "&gt;&gt;&gt;GIVE_REWARD: Gold, 2" has the prefix at 0 and the colon at 14, so
    /// length is 14 - 3 = 11 and the name is "GIVE_REWARD"; with no colon the name runs to the end
    /// of the text.
    /// </summary>
    private string ParseCommandName(string text)
    {
        int commandStartIndex = text.IndexOf(COMMAND_PREFIX);
        int commandEndIndex = text.IndexOf(COMMAND_DELIMITER);
        if (commandEndIndex == -1)
            commandEndIndex = text.Length;
        // Uses the first colon anywhere in the text, so the prefix is expected at index 0, as
        // AdvanceStory's StartsWith check ensures.
        int commandLength = commandEndIndex - (commandStartIndex + COMMAND_PREFIX.Length);
        string command = text.Substring(commandStartIndex + COMMAND_PREFIX.Length, commandLength).Trim();
        return command;
    }

    /// <summary>
    /// Everything after the first colon is split on commas and each part trimmed; with no colon the
    /// list is empty and handlers see a zero-length array.
    /// </summary>
    private List<string> ParseCommandArgs(string text)
    {
        int commandDelimiterIndex = text.IndexOf(COMMAND_DELIMITER);
        if (commandDelimiterIndex == -1)
            return new List<string>();

        int argStartIndex = commandDelimiterIndex + 1;
        int argLength = text.Length - argStartIndex;
        // Example: " Gold, 2" becomes "Gold" and "2"; an empty tail after the colon yields one
        // empty-string argument.
        List<string> args = new List<string>(text.Substring(argStartIndex, argLength).Trim().Split(COMMAND_ARG_DELIMITER));
        for (int i = 0; i < args.Count; ++i)
        {
            args[i] = args[i].Trim();
        }
        return args;
    }

    /// <summary>
    /// Splits on the first colon only, so colons in the spoken text stay intact.
    /// </summary>
    private StoryCharacterData ExtractSpeaker(ref string line)
    {
        StoryCharacterData storyCharacterData = null;
        // Example: "CHAMPION: Halt!" gives "CHAMPION" and " Halt!"; the prefix is removed only if
        // the character table has that id.
        string[] splitSpeakerText = line.Split(new char[] { ':' }, 2);
        if (splitSpeakerText.Length > 1)
        {
            string potentialSpeaker = splitSpeakerText[0].Trim();
            storyCharacterData = GetCharacterData(potentialSpeaker);
            // Unknown prefixes leave the line untouched, so ordinary text containing a colon is
            // not cut.
            if (storyCharacterData != null)
            {
                line = splitSpeakerText[1].Trim();
            }
        }
        return storyCharacterData;
    }

    private StoryCharacterData GetCharacterData(string characterId)
    {
        if (CharactersById.ContainsKey(characterId))
        {
            return CharactersById[characterId];
        }
        return null;
    }

    /// <summary>
    /// Gathers grantable rewards numberToGrant times, each time using the next pregenerated slot
    /// after the last one found, then either shows the reward screen or grants each reward
    /// directly; both paths call AdvanceStory once they are done.
    /// </summary>
    private void GrantReward(RewardData rewardData, int numberToGrant)
    {
        List<GrantableRewardData> grantableRewards = new List<GrantableRewardData>();

        int currentIndex = -1;
        for (int i = 0; i < numberToGrant; i++)
        {
            // The search starts one past the previous hit, so two grants of the same reward use
            // two different pregenerated slots when the event has them.
            currentIndex = _currentStoryEventData.GetPregeneratedRewardLocationIndex(rewardData, currentIndex + 1);

            // A negative index means no pregenerated slot remains, and the reward is gathered
            // without a fixed ID.
            var specialRewardDataID = (currentIndex >= 0) ? new PregeneratedRewardID(_currentStoryEventData, 0, 0, currentIndex) : null;
            rewardData.GatherGrantableRewards(grantableRewards, _saveManager, specialRewardDataID);
        }

        CardAnimator.DoClearRecentCardUpgrades.Dispatch();
        SoundManager.PlaySfxSignal.Dispatch(rewardData.CollectSFXCueName);

        // Card art for the rewards is loaded in the background before the reward screen opens, so
        // the cards can be drawn.
        if (rewardData.ShowRewardFlowInEvent)
        {
            List<RewardState> rewardStates = new List<RewardState>();
            List<CardData> cardDatas = new List<CardData>();
            foreach (var reward in grantableRewards)
            {
                if (reward is CardRewardData)
                {
                    cardDatas.Add(((CardRewardData)reward).GetCardData());
                }
                else if (reward is ConvertCardRewardData)
                {
                    cardDatas.Add(((ConvertCardRewardData)reward).GetOutputCardData());
                }
                else if (reward is BuildCardRewardData)
                {
                    cardDatas.Add(((BuildCardRewardData)reward).GetCardData());
                }
                else if (reward is SpellMergeRewardData)
                {
                    cardDatas.AddRange(((SpellMergeRewardData)reward).GetAllCardData());
                }

                RewardState rewardState = new RewardState(reward, _saveManager);
                rewardStates.Add(rewardState);
            }

            if (cardDatas.Count > 0)
            {
                LoadingScreen.AddTask(new LansaLix.Loading.LoadAdditionalCards(cardDatas, true, LoadingScreen.DisplayStyle.Background, () =>
                {
                    _screenManager.ShowScreen(ScreenName.Reward, (IScreen screen) =>
                    {
                        var rewardScreen = screen as RewardScreen;
                        rewardScreen.Show(rewardStates, GrantableRewardData.Source.Event);
                    });

                    // The story resumes only when the player completes the reward screen.
                    _screenManager.OnScreenCompleted(ScreenName.Reward, (IScreen screen) =>
                    {
                        AdvanceStory();
                    });
                }));
            }
            else
            {
                _screenManager.ShowScreen(ScreenName.Reward, (IScreen screen) =>
                {
                    var rewardScreen = screen as RewardScreen;
                    rewardScreen.Show(rewardStates, GrantableRewardData.Source.Event);
                });
                _screenManager.OnScreenCompleted(ScreenName.Reward, (IScreen screen) =>
                {
                    AdvanceStory();
                });
            }
        }
        else
        {
            // The story advances once, after every reward has reported.
            int pendingRewards = grantableRewards.Count;
            // Each reward waits for its cards to load and then grants itself; the pending count is
            // shared by all the callbacks.
            foreach (var reward in grantableRewards)
            {
                // The grant can report through either callback. The nullable flag ensures only the
                // first report counts towards advancing the story.
                bool? rewardGranted = null;
                RewardState rewardState = new RewardState(reward, _saveManager);

                List<CardData> additionalCards = new List<CardData>();
                if (reward is CardRewardData)
                {
                    additionalCards.Add(((CardRewardData)reward).GetCardData());
                }

                // Only plain card rewards preload a card here; other kinds pass an empty list.
                LoadingScreen.AddTask(new LansaLix.Loading.LoadAdditionalCards(additionalCards, true, LoadingScreen.DisplayStyle.Background, () =>
                {
                    rewardState.GrantReward(_saveManager, _playerManager, _screenManager, _allGameManagers, (GrantResult grantResult) =>
                    {
                        if (rewardGranted == null)
                        {
                            rewardGranted = true;
                            CardAnimator.DoRecentCardUpgradeAnimations.Dispatch(() =>
                            {
                                // The success path waits for card upgrade animations to finish
                                // before counting the reward as done.
                                if (--pendingRewards == 0)
                                    AdvanceStory();
                            }, null);
                        }
                    }, () =>
                    {
                        // The second callback counts the reward as done without animations; the
                        // flag keeps a reward from being counted twice.
                        if (rewardGranted == null)
                        {
                            rewardGranted = true;
                            if (--pendingRewards == 0)
                                AdvanceStory();
                        }
                    }, GrantableRewardData.Source.Event, 0, false, allowCancelOverride: true);
                }));
            }
        }
    }

    /// <summary>
    /// Runs the coroutine on the save manager's MonoBehaviour so it keeps running independently of
    /// this component's coroutines.
    /// </summary>
    public void GrantDeckReward(RewardData rewardData, System.Action<bool> rewardGrantedCallback)
    {
        _saveManager.StartCoroutine(GrantDeckRewards(new List<RewardData> { rewardData }, rewardGrantedCallback));
    }

    /// <summary>
    /// Grants rewards one at a time, waiting while the deck screen is open after each; a cancel
    /// aborts the rest. The callback gets false right away when nothing was granted, or true once
    /// all completions are counted.
    /// </summary>
    public System.Collections.IEnumerator GrantDeckRewards(List<RewardData> rewardDatas, System.Action<bool> rewardGrantedCallback)
    {
        bool anyRewardGranted = false;
        // Read when each grant starts, so grants begun after the first finished animation pass
        // false.
        bool allowCancelOverride = true;

        // Compared against the number of reward datas; a cancel sets it straight to that number so
        // the final wait ends.
        int deckRewardsCompletedCount = 0;
        List<GrantableRewardData> grantableRewardsResults = new List<GrantableRewardData>();
        foreach (var rewardData in rewardDatas)
        {
            grantableRewardsResults.Clear();
            rewardData.GatherGrantableRewards(grantableRewardsResults, _saveManager, null);

            CardAnimator.DoClearRecentCardUpgrades.Dispatch();
            SoundManager.PlaySfxSignal.Dispatch(rewardData.CollectSFXCueName);

            // Set from the cancel callback; checked after each wait to stop both loops.
            bool shouldAbort = false;

            foreach (var grantableRewardData in grantableRewardsResults)
            {
                bool? rewardGranted = null;
                RewardState rewardState = new RewardState(grantableRewardData, _saveManager);

                List<CardData> additionalCards = new List<CardData>();
                if (grantableRewardData is SpellMergeRewardData)
                {
                    additionalCards.AddRange(((SpellMergeRewardData)grantableRewardData).GetAllCardData());
                }
                else if (grantableRewardData is CardRewardData)
                {
                    additionalCards.Add(((CardRewardData)grantableRewardData).GetCardData());
                }

                // Spell merge rewards preload every card they involve, and plain card rewards
                // preload their single card.
                LoadingScreen.AddTask(new LansaLix.Loading.LoadAdditionalCards(additionalCards, true, LoadingScreen.DisplayStyle.Background, () =>
                {
                    rewardState.GrantReward(_saveManager, _playerManager, _screenManager, _allGameManagers, (GrantResult grantResult) =>
                    {
                        if (rewardGranted == null)
                        {
                            anyRewardGranted = true;
                            rewardGranted = true;
                            CardAnimator.DoRecentCardUpgradeAnimations.Dispatch(() =>
                            {
                                // Runs only after the upgrade animations for this grant finish.
                                allowCancelOverride = false;
                                deckRewardsCompletedCount++;
                            }, null);
                        }
                    }, () =>
                    {
                        // Cancelling before any success report ends the whole sequence, including
                        // reward datas not yet reached.
                        if (rewardGranted == null)
                        {
                            deckRewardsCompletedCount = rewardDatas.Count;
                            shouldAbort = true;
                        }
                    }, GrantableRewardData.Source.Event, 0, false, allowCancelOverride: allowCancelOverride);
                }));

                // Holds the loop while the deck screen is open, so grants that use that screen run
                // one after another.
                yield return new WaitWhile(() =>
                {
                    return _screenManager.GetScreenActive(ScreenName.Deck);
                });

                if (shouldAbort) break;
            }

            if (shouldAbort) break;
        }

        // Reports false before the final wait when nothing was granted, for example after an
        // immediate cancel.
        if (!anyRewardGranted)
        {
            rewardGrantedCallback?.Invoke(anyRewardGranted);
        }

        // Waits until the completion count reaches the number of reward datas.
        yield return new WaitWhile(() =>
        {
            return deckRewardsCompletedCount < rewardDatas.Count;
        });

        if (anyRewardGranted)
        {
            rewardGrantedCallback?.Invoke(anyRewardGranted);
        }
    }

    /// <summary>
    /// Wraps each Ink choice and, for events that predetermine relic removal, picks a distinct
    /// relic for each choice from the player's eligible relics.
    /// </summary>
    private List<StoryChoiceData> GetStoryChoiceData(List<Choice> choices)
    {
        List<StoryChoiceData> storyChoices = new List<StoryChoiceData>();

        // The candidate list is pooled and only valid inside this block, while the chosen relics
        // stay referenced from the dictionary.
        using (LansaLix.GenericPools.GetList<RelicState>(out var remainingRealics))
        {
            foreach (var relic in _saveManager.GetCollectedRelics())
            {
                bool isStarter = _saveManager.GetMainClass().IsStarterRelic(relic.GetRelicDataID()) ||
                                 _saveManager.GetSubClass().IsStarterRelic(relic.GetRelicDataID());
                // Starter relics of either class and soul savior scaling relics are always
                // skipped; boss-given relics are skipped only when the event predetermines
                // removal.
                if (_currentStoryEventData.PredetermineRandomRelicsToRemove && relic.IsBossGivenRelic() || relic.IsSoulSaviorScalingRelic() || isStarter)
                    continue;

                remainingRealics.Add(relic);

            }

            for (int i = 0; i < choices.Count; i++)
            {
                StoryChoiceData storyChoice = new StoryChoiceData();
                RelicState previtsRandomRelic = null;
                // Each choice takes a relic out of the pool, so different choices never predict
                // the same relic; once the pool is empty, later choices get null.
                if (_currentStoryEventData.PredetermineRandomRelicsToRemove)
                    previtsRandomRelic = GetPredeterminedRelicToRemove(choices[i].choiceId ?? "", remainingRealics);
                storyChoice.Set(choices[i], _currentStoryEventData.KnotName, _saveManager, _statusEffectManager, previtsRandomRelic);
                storyChoices.Add(storyChoice);
            }

            return storyChoices;
        }
    }

    /// <summary>
    /// Returns false after a grant because GrantReward itself calls AdvanceStory later; invalid
    /// input returns true so the story moves on.
    /// </summary>
    public bool GiveReward(string[] args)
    {
        if (args == null || args.Length == 0)
        {
            Log.Error(LogGroups.Ink, "Invalid arguments for command GiveReward", LogOptions.None);
            return true;
        }

        string rewardId = args[0];

        var rewardData = _storyManager.GetAuthoredReward(rewardId);
        if (rewardData == null)
        {
            Log.Error(LogGroups.Ink, "GiveReward - Invalid reward ID: " + rewardId
                + "\nYou probably want to check AllStoryRewardsData to make sure the entry is present, and has the name described above,"
                + "\nor edit the ink file to specify the new name of the reward SO.", LogOptions.None);
            return true;
        }

        // A missing or unparsable count falls back to one.
        int numberToGrant = 1;
        if (args.Length > 1)
        {
            if (int.TryParse(args[1], out int result))
                numberToGrant = result;
        }
        GrantReward(rewardData, numberToGrant);
        return false;
    }

    /// <summary>
    /// An unparsable amount parses to zero and deals no damage.
    /// </summary>
    public bool DamageTrain(string[] args)
    {
        if (args == null || args.Length == 0)
        {
            Log.Error(LogGroups.Ink, "Invalid arguments for command DamageTrain", LogOptions.None);
            return true;
        }

        int.TryParse(args[0], out int damage);
        _playerManager.AdjustTowerHP(-damage, true);

        // At zero or below, false stops the story so it does not continue after a loss.
        if (_playerManager.GetTowerHP() <= 0)
            return false;

        return true;
    }

    /// <summary>
    /// An unparsable amount heals zero; the HP check mirrors DamageTrain, so the story only
    /// continues while HP is above zero.
    /// </summary>
    public bool HealTrain(string[] args)
    {
        if (args == null || args.Length == 0)
        {
            Log.Error(LogGroups.Ink, "Invalid arguments for command HealTrain", LogOptions.None);
            return true;
        }

        int.TryParse(args[0], out int healAmt);
        _playerManager.HealTowerHP(healAmt);

        if (_playerManager.GetTowerHP() <= 0)
            return false;

        return true;
    }

    /// <summary>
    /// Looks up the card by name, then removes the first matching state in the deck; every outcome
    /// returns true, so a failed lookup only logs.
    /// </summary>
    public bool RemoveCard(string[] args)
    {
        if (args == null || args.Length == 0)
        {
            Log.Error(LogGroups.Ink, "Invalid arguments for command RemoveCard", LogOptions.None);
            return true;
        }

        var cardData = allGameData.FindCardDataByName(args[0]);
        if (cardData == null)
        {
            Log.Error(LogGroups.Ink, "RemoveCard - Invalid card ID: " + args[0], LogOptions.None);
            return true;
        }

        var cardState = _saveManager.GetCardStateFromDeck(cardData);
        if (cardState == null)
        {
            Log.Error(LogGroups.Ink, "RemoveCard - Could not find CardState in Deck: " + args[0], LogOptions.None);
            return true;
        }

        _saveManager.RemoveCardFromDeck(cardState);

        return true;
    }

    /// <summary>
    /// Handles the REMOVE_RELIC command; a relic the player does not hold is logged as a warning,
    /// not an error.
    /// </summary>
    public bool RemoveArtifact(string[] args)
    {
        if (args == null || args.Length == 0)
        {
            Log.Error(LogGroups.Ink, "Invalid arguments for command RemoveArtifact", LogOptions.None);
            return true;
        }

        var relicData = allGameData.FindCollectableRelicDataByName(args[0]);
        if (relicData == null)
        {
            Log.Error(LogGroups.Ink, "RemoveArtifact - Invalid Relic ID: " + args[0], LogOptions.None);
            return true;
        }

        var relicState = _saveManager.GetRelicStateFromCollection(relicData);
        if (relicState == null)
        {
            Log.Warning(LogGroups.Ink, "RemoveArtifact - Could not find RelicState in Collection: " + args[0], LogOptions.None);
            return true;
        }

        _saveManager.RemoveRelic(relicState);
        return true;
    }

    /// <summary>
    /// Gathers each pending reward using its first pregenerated slot, opens the reward screen and
    /// clears the list; it returns true, so the story continues without waiting for that screen.
    /// </summary>
    public bool ShowRewards(string[] args = null)
    {
        if (_rewards.Count > 0)
        {
            List<GrantableRewardData> grantableRewardDatas = new List<GrantableRewardData>();
            foreach (var rewardData in _rewards)
            {
                var specialRewardDataID = new PregeneratedRewardID(_currentStoryEventData, 0, 0, _currentStoryEventData.GetPregeneratedRewardLocationIndex(rewardData, 0));
                rewardData.GatherGrantableRewards(grantableRewardDatas, _saveManager, specialRewardDataID);
            }
            List<RewardState> rewardsToShow = grantableRewardDatas.Select(r => new RewardState(r, _saveManager)).ToList();
            _screenManager.SetScreenActive(ScreenName.Reward, true, (screen) =>
            {
                RewardScreen rewardScreen = screen as RewardScreen;
                rewardScreen.Show(rewardsToShow, GrantableRewardData.Source.Event);
            });

            _rewards.Clear();
        }
        return true;
    }

    /// <summary>
    /// An unparsable amount parses to zero and leaves gold unchanged.
    /// </summary>
    public bool TakeGold(string[] args)
    {
        if (args == null || args.Length == 0)
        {
            Log.Error(LogGroups.Ink, "Invalid arguments for command TakeGold", LogOptions.None);
            return true;
        }

        int.TryParse(args[0], out int goldAmount);
        _saveManager.AdjustGold(goldAmount * -1);
        return true;
    }

    /// <summary>
    /// An unparsable amount parses to zero and leaves gold unchanged.
    /// </summary>
    public bool GrantGold(string[] args)
    {
        if (args == null || args.Length == 0)
        {
            Log.Error(LogGroups.Ink, "Invalid arguments for command GrantGold", LogOptions.None);
            return true;
        }

        int.TryParse(args[0], out int goldAmount);
        _saveManager.AdjustGold(goldAmount);
        return true;
    }

    /// <summary>
    /// Picks from the Battle random stream, stores the pick under the choice id, replacing any
    /// earlier pick, and removes it from the candidate list.
    /// </summary>
    RelicState GetPredeterminedRelicToRemove(string key, List<RelicState> relics)
    {
        if (relics.Count == 0)
            return null;

        RelicState relic = relics[RandomManager.Range(0, relics.Count, RngId.Battle)];
        PredeterminedRandomRelicsToRemove[key] = relic;
        relics.Remove(relic);
        return PredeterminedRandomRelicsToRemove[key];
    }

    /// <summary>
    /// Removes the relic stored for the given choice id; a missing argument or an unknown id
    /// returns false, so the story waits.
    /// </summary>
    private bool RemovePredeterminedRandomRelic(string[] args = null)
    {
        if (args == null || args.Length == 0)
        {
            return false;
        }
        string choiceName = args[0];
        if (PredeterminedRandomRelicsToRemove.TryGetValue(choiceName, out RelicState relic))
        {
            _saveManager.RemoveRelic(relic);
            return true;
        }
        else
        {
            return false;
        }
    }
    /// <summary>
    /// Picks from all collected relics with no exclusions, unlike the predetermined path; with no
    /// relics it returns false and the story waits.
    /// </summary>
    public bool RemoveRandomRelic(string[] args = null)
    {
        var relics = _saveManager.GetCollectedRelics();

        if (relics.Count == 0) { return false; }

        RelicState relic = relics[RandomManager.Range(0, relics.Count, RngId.Battle)];
        _saveManager.RemoveRelic(relic);
        return true;
    }


    /// <summary>
    /// Takes no arguments; sets the save manager flag and lets the story continue.
    /// </summary>
    public bool SetChosenToFightTfb(string[] args = null)
    {
        _saveManager.SetChosenToFightTfb();
        return true;
    }
}
