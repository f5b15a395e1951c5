/*
 * Exposes the current run's state to an Ink story as external functions, and lets Ink-set text
 * fill parameters during localization. The constructor keeps the card filter and spell merge
 * reward lists. BindInkMethods then registers each handler under the name the ink script calls.
 * Initialize must supply the save and relic managers before the story evaluates any handler that
 * reads run state. SetTextInsertion stores text in a dictionary keyed by lowercased tag.
 * LocalizeText passes this object as the localization context, so ParseLocalizationParameter and
 * GetLocalizationParameterValue can later read that stored text back into translated strings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using Ink.Runtime;
using LansaLix;
using System.Text.RegularExpressions;
using LansaLix.Logging;

/// <summary>
/// An instance can serve many stories, because binding replaces names one by one. Reset clears only
/// the state data, not the stored insertion text.
/// </summary>
public class InkStateInspector : ILocalizationParameterContext
{
    /// <summary>
    /// Created once in the constructor and never replaced; Reset clears what it holds.
    /// </summary>
    private InkStateData _stateData;

    /// <summary>
    /// Searched by name in CardsAvailableWithFilter; the first filter whose GetName equals the Ink
    /// argument wins, so a later duplicate name is never reached.
    /// </summary>
    private List<CardUpgradeMaskData> _filters;
    /// <summary>
    /// Searched by asset name in CardsAvailableForMerge; the first matching entry is used.
    /// </summary>
    private List<SpellMergeRewardData> _spellMergeRewards;

    // maps ink text insertion tags to string
    private Dictionary<string, string> _insertionText;

    /// <summary>
    /// Both managers stay null until Initialize runs. Only the three class lookups tolerate a null
    /// save manager; every other handler dereferences the managers directly.
    /// </summary>
    private SaveManager _saveManager;
    /// <summary>
    /// Used for the fragile check on train health, and passed to card filters when they test deck
    /// cards.
    /// </summary>
    private RelicManager _relicManager;

    // Constants meant to be shared in Ink
    // If these change, need to change it in ink file as well.
    // Ink will silently fail if the function name or arguments are different
    private const string GET_CLASS_FUNCTION_NAME = "GetClassName";
    private const string GET_CLASS_ID_FUNCTION_NAME = "GetClassId";
    private const string GET_SUBCLASS_ID_FUNCTION_NAME = "GetSubClassId";
    private const string GET_CHAMPION_FUNCTION_NAME = "GetChampionName";
    private const string HAS_ITEM_FUNCTION_NAME = "HasItem";
    private const string HAS_CHAMPION_FUNCTION_NAME = "HasChampion";
    private const string GET_ITEM_COUNT_FUNCTION_NAME = "GetItemCount";
    private const string GET_ARTIFACT_COUNT = "GetArtifactCount";
    private const string GET_NONBOSS_ARTIFACT_COUNT = "GetNonBossGivenArtifactCount";
    private const string GET_NONSTARTER_ARTIFACT_COUNT = "GetNonStarterArtifactCount";
    private const string GET_UNRESERVED_SUBCLASS_RELIC_COUNT = "GetUnreservedSubclassRelicCount";
    private const string GET_CURRENT_HEALTH_NAME = "GetTrainHealth";
    private const string GET_CURRENT_GOLD_NAME = "GetGold";
    private const string CARDS_AVAILABLE_WITH_FILTER = "CardsAvailableWithFilter";
    /// <summary>
    /// Bound to a handler that forwards to the same logic as CARDS_AVAILABLE_WITH_FILTER, so both
    /// names accept the same optional minimum count argument.
    /// </summary>
    private const string CARDS_AVAILABLE_WITH_FILTER_MIN_COUNT = "CardsAvailableWithFilterMinCount";
    private const string CARDS_AVAILABLE_FOR_MERGE = "CardsAvailableForMerge";
    private const string LOCALIZE_COMMAS = "LocalizeCommas";
    private const string LOCALIZE_TEXT = "LocalizeText";
    private const string SET_TEXT_INSERTION = "SetTextInsertion";
    private const string IS_CLASS_UNLOCKED = "IsClassUnlocked";
    private const string NUM_CLASSES_UNLOCKED = "GetNumClassesUnlocked";

    /// <summary>
    /// The lists are stored by reference, so changes made to them later are seen by lookups. They
    /// must be non-null before Ink calls the filter or merge functions, since those iterate them
    /// directly.
    /// </summary>
    public InkStateInspector(List<CardUpgradeMaskData> filters, List<SpellMergeRewardData> spellMergeRewards)
    {
        _stateData = new InkStateData();
        _filters = filters;
        _spellMergeRewards = spellMergeRewards;
        _insertionText = new Dictionary<string, string>();
    }

    /// <summary>
    /// Safe to call again for the same story or a new one. Each helper unbinds the name first, so a
    /// name that is already bound is replaced rather than bound twice.
    /// </summary>
    public void BindInkMethods(Story inkStory)
    {
        // The four parameterless string getters use the typed Func overload; all the others
        // receive the raw Ink argument array and check its shape themselves.
        BindInkMethodOnce(inkStory, GET_CLASS_FUNCTION_NAME, GetClassName);
        BindInkMethodOnce(inkStory, GET_CLASS_ID_FUNCTION_NAME, GetClassId);
        BindInkMethodOnce(inkStory, GET_SUBCLASS_ID_FUNCTION_NAME, GetSubclassId);
        BindInkMethodOnce(inkStory, GET_CHAMPION_FUNCTION_NAME, GetChampionName);
        BindInkMethodOnceGeneral(inkStory, HAS_ITEM_FUNCTION_NAME, HasItem);
        BindInkMethodOnceGeneral(inkStory, HAS_CHAMPION_FUNCTION_NAME, HasChampion);

        BindInkMethodOnceGeneral(inkStory, GET_ITEM_COUNT_FUNCTION_NAME, GetItemCount);
        BindInkMethodOnceGeneral(inkStory, GET_CURRENT_HEALTH_NAME, GetCurrentTrainHealth);
        BindInkMethodOnceGeneral(inkStory, GET_ARTIFACT_COUNT, GetArtifactCount);
        BindInkMethodOnceGeneral(inkStory, GET_NONBOSS_ARTIFACT_COUNT, GetNonBossGivenArtifactCount);
        BindInkMethodOnceGeneral(inkStory, GET_NONSTARTER_ARTIFACT_COUNT, GetNonStarterArtifactCount);
        BindInkMethodOnceGeneral(inkStory, GET_UNRESERVED_SUBCLASS_RELIC_COUNT, GetUnreservedSubclassRelicCount);

        BindInkMethodOnceGeneral(inkStory, GET_CURRENT_GOLD_NAME, GetCurrentGold);

        BindInkMethodOnceGeneral(inkStory, CARDS_AVAILABLE_WITH_FILTER, CardsAvailableWithFilter);
        BindInkMethodOnceGeneral(inkStory, CARDS_AVAILABLE_WITH_FILTER_MIN_COUNT, CardsAvailableWithFilterMinCount);
        BindInkMethodOnceGeneral(inkStory, CARDS_AVAILABLE_FOR_MERGE, CardsAvailableForMerge);

        BindInkMethodOnceGeneral(inkStory, LOCALIZE_COMMAS, LocalizeCommas);
        BindInkMethodOnceGeneral(inkStory, LOCALIZE_TEXT, LocalizeText);
        BindInkMethodOnceGeneral(inkStory, SET_TEXT_INSERTION, SetTextInsertion);

        BindInkMethodOnceGeneral(inkStory, IS_CLASS_UNLOCKED, IsClassUnlocked);
        BindInkMethodOnceGeneral(inkStory, NUM_CLASSES_UNLOCKED, GetNumClassesUnlocked);
    }

    /// <summary>
    /// Calling this again swaps the managers that later Ink calls will read.
    /// </summary>
    public void Initialize(SaveManager saveManager, RelicManager relicManager)
    {
        _saveManager = saveManager;
        _relicManager = relicManager;
    }

    /// <summary>
    /// Text stored by SetTextInsertion survives this call and stays available to later localization
    /// lookups.
    /// </summary>
    public void Reset()
    {
        _stateData.Reset();
    }

    /// <summary>
    /// Try-unbind followed by bind makes repeated binding of one name idempotent.
    /// </summary>
    private void BindInkMethodOnce(Story inkStory, string funcName, Func<object> func)
    {
        inkStory.TryUnbindExternalFunction(funcName);
        inkStory.BindExternalFunction(funcName, func);
    }

    /// <summary>
    /// Same unbind-then-bind pattern for handlers that take the Ink arguments as an object array.
    /// </summary>
    private void BindInkMethodOnceGeneral(Story inkStory, string funcName, Story.ExternalFunction func)
    {
        inkStory.TryUnbindExternalFunction(funcName);
        inkStory.BindExternalFunctionGeneral(funcName, func);
    }

    /// <summary>
    /// Each null-conditional step falls through to the placeholder, so a missing manager, class or
    /// title yields NO_CLASS_NAME instead of throwing.
    /// </summary>
    private string GetClassName()
    {
        return _saveManager?.GetMainClass()?.GetTitle() ?? "NO_CLASS_NAME";
    }

    /// <summary>
    /// Unlike the class getters, this dereferences the manager and champion data directly; only a
    /// null name falls back to the placeholder.
    /// </summary>
    private string GetChampionName()
    {
        return _saveManager.GetMainChampionData().championCardData.GetName() ?? "NO_CHAMPION_NAME";
    }

    private string GetClassId()
    {
        return _saveManager?.GetMainClass()?.GetStoryID() ?? "NO_CLASS_ID";
    }

    /// <summary>
    /// A missing subclass returns the same placeholder as a missing main class id.
    /// </summary>
    private string GetSubclassId()
    {
        return _saveManager?.GetSubClass()?.GetStoryID() ?? "NO_CLASS_ID";
    }

    /// <summary>
    /// Validates the same argument shape as GetItemCount, then reuses it; returns true when the
    /// name matches at least one relic or card.
    /// </summary>
    private object HasItem(object[] args)
    {
        if (args == null || args.Length < 1 || args[0].GetType() != typeof(string))
        {
            Log.Error(LogGroups.Ink, $"Could not perform function {HAS_ITEM_FUNCTION_NAME} with arguments: {args}");
            return false;
        }

        // After validation passes, GetItemCount always returns a boxed int, so this unboxing cast
        // holds.
        return (int)GetItemCount(args) > 0;
    }

    /// <summary>
    /// Relics are checked first, and cards are counted only when no relic with that name is held;
    /// the two counts are never added. Example: 0 relics and 2 cards named X returns 2, while 1
    /// relic and 3 cards returns 1.
    /// </summary>
    private object GetItemCount(object[] args)
    {
        if (args == null || args.Length < 1 || args[0].GetType() != typeof(string))
        {
            Log.Error(LogGroups.Ink, $"Could not perform function {GET_ITEM_COUNT_FUNCTION_NAME} with arguments: {args}");
            return 0;
        }

        string itemName = (string)args[0];
        int count = 0;
        count = _saveManager.GetRelicCount(itemName);
        if(count > 0)
        {
            return count;
        }

        count = _saveManager.GetCardCount(itemName);
        return count;
    }

    /// <summary>
    /// Gets the current train health
    /// </summary>
    private object GetCurrentTrainHealth(object[] args)
    {
        // Any fragile effect on the pyre makes Ink see a health of 1, whatever the saved tower HP
        // is. The arguments are ignored.
        if (_relicManager.GetPyreStatusEffectCount("fragile") > 0)
        {
            return 1;
        }
        return _saveManager.GetTowerHP();
    }

    /// <summary>
    /// Counts every collected relic, starter and boss-given ones included; the next two handlers
    /// narrow this.
    /// </summary>
    private object GetArtifactCount(object[] args)
    {
        return _saveManager.GetCollectedRelics().Count;
    }

    /// <summary>
    /// Skips relics that are boss-given or soul-savior scaling. Example: five relics, one
    /// boss-given and one scaling, returns 3.
    /// </summary>
    private object GetNonBossGivenArtifactCount(object[] args)
    {
        int count = 0;
        foreach(RelicState relicState in _saveManager.GetCollectedRelics())
        {
            if(!relicState.IsBossGivenRelic() && !relicState.IsSoulSaviorScalingRelic())
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// A relic is skipped if it is a starter of either the main class or the subclass, so both
    /// classes must be set when this runs.
    /// </summary>
    private object GetNonStarterArtifactCount(object[] args)
    {
        int count = 0;
        foreach (RelicState relicState in _saveManager.GetCollectedRelics())
        {
            if (_saveManager.GetMainClass().IsStarterRelic(relicState.GetRelicDataID()) || _saveManager.GetSubClass().IsStarterRelic(relicState.GetRelicDataID()))
            {
                continue;
            }
            count++;
        }
        return count;
    }

    /// <summary>
    /// Resolves the authored reward by name, which must be a relic draft reward. It then counts
    /// relics from that reward's draft pool that are non-starting for the subclass, given the
    /// collected relic ids, and that are not reserved.
    /// </summary>
    private object GetUnreservedSubclassRelicCount(object[] args)
    {
        if (args == null || args.Length < 1 || args[0].GetType() != typeof(string))
        {
            Log.Error(LogGroups.Ink, $"Could not perform function {GET_UNRESERVED_SUBCLASS_RELIC_COUNT} with arguments: {args}");
            return true;
        }

        string rewardName = args[0].ToString();
        RewardData reward = _saveManager.StoryManager.GetAuthoredReward(rewardName);

        RelicDraftRewardData draftReward;
        if (reward == null || (draftReward = reward as RelicDraftRewardData) == null)
        {
            Log.Error(LogGroups.Ink, $"Could not perform function {GET_UNRESERVED_SUBCLASS_RELIC_COUNT} with reward name: {rewardName}");
            return 0;
        }

        // The pooled lists are disposed when their using blocks end, including on the return
        // inside them. The count is read before disposal, so no pooled list escapes.
        using (GenericPools.GetList<string>(out List<string> collectedRelics))
        {
            foreach (var collected in _saveManager.GetCollectedRelics())
            {
                // Only the relic data ids are collected; they are handed to the pool helper
                // together with the subclass.
                collectedRelics.Add(collected.GetRelicDataID());
            }

            using (GenericPools.GetList<CollectableRelicData>(out List<CollectableRelicData> relicsForClass))
            {
                relicsForClass.AddRange(
                    RelicPoolHelper.GetNonStartingRelicsForClass(
                        draftReward.DraftPool, _saveManager, _saveManager.GetSubClass(), collectedRelics
                    )
                );

                // Iterates backwards so that RemoveAt does not shift entries that have not been
                // visited yet.
                for (int i = relicsForClass.Count - 1; i >= 0; --i)
                {
                    var relicData = relicsForClass[i];
                    if (_saveManager.IsRelicReserved(relicData.GetID()))
                    {
                        relicsForClass.RemoveAt(i);
                    }
                }

                return relicsForClass.Count;
            }
        }
    }

    private object GetCurrentGold(object[] args)
    {
        return _saveManager.GetGold();
    }

    /// <summary>
    /// Shares all logic with CardsAvailableWithFilter, including its optional second count
    /// argument.
    /// </summary>
    private object CardsAvailableWithFilterMinCount(object[] args)
    {
        return CardsAvailableWithFilter(args);
    }

    /// <summary>
    /// Arg 0 names a filter; the optional arg 1 is the minimum number of matching deck cards and
    /// defaults to 1. Example: a filter that matches 2 cards returns false with arg 1 set to 3, and
    /// true with no arg 1.
    /// </summary>
    private object CardsAvailableWithFilter(object[] args)
    {
        int count = 1;
        // If a second argument is present but is not an int, validation fails instead of the
        // argument being ignored.
        if (args == null || args.Length < 1 || args[0].GetType() != typeof(string) || (args.Length > 1 && args[1].GetType() != typeof(int)))
        {
            Log.Error(LogGroups.Ink, $"Could not perform function {CARDS_AVAILABLE_WITH_FILTER} with arguments: {args}");
            return true;
        }
        if (args.Length > 1)
        {
            count = (int)args[1];
        }
        string filterName = (string)args[0];

        CardUpgradeMaskData filterToUse = null;
        // The name comparison is ordinal and case-sensitive.
        foreach (CardUpgradeMaskData filter in _filters)
        {
            if (filterName.Equals(filter.GetName()))
            {
                filterToUse = filter;
                break;
            }
        }

        if (filterToUse == null)
        {
            Log.Error(LogGroups.Ink, $"Could not perform function {CARDS_AVAILABLE_WITH_FILTER} with filter: {filterName}" +
                $"\nYou probably want to check the StoryManager prefab to make sure the entry is present in the Ink State Inspector Filters list, and has the name described above,\n" +
                "or edit the ink file to specify the new name of the card filter SO.");
            return true;
        }

        // Every deck card goes through the filter, with the relic manager passed along, and the
        // full deck is always counted.
        List<CardState> deckState = _saveManager.GetDeckState();
        int validCards = 0;
        foreach (CardState cardState in deckState)
        {
            if (filterToUse.FilterCard<CardState>(cardState, _relicManager))
            {
                validCards++;
            }

        }

        return validCards >= count;
    }

    /// <summary>
    /// Arg 0 is the merge reward's asset name. A fresh filter is built from that reward for the
    /// current run, and the result is true when at least numCardsToMerge deck cards pass it.
    /// </summary>
    private object CardsAvailableForMerge(object[] args)
    {
        //arg 0 - reward name
        if (args == null || args.Length < 1 || args[0].GetType() != typeof(string))
        {
            Log.Error(LogGroups.Ink, $"Could not perform function {CARDS_AVAILABLE_FOR_MERGE} with arguments: {args}");
            return true;
        }
        string rewardName = (string)args[0];
        SpellMergeRewardData spellMergeReward = null;
        foreach (SpellMergeRewardData spellMergeRewardData in _spellMergeRewards)
        {
            if (rewardName.Equals(spellMergeRewardData.name))
            {
                spellMergeReward = spellMergeRewardData;
                break;
            }
        }

        if (spellMergeReward == null)
        {
            Log.Error(LogGroups.Ink, $"Could not perform function {CARDS_AVAILABLE_FOR_MERGE} with Reward Name: {rewardName}");
            return true;
        }

        // The filter is treated as owned by this call: the finally block destroys it once counting
        // ends, so repeated Ink calls leave no filter objects behind.
        CardUpgradeMaskData filterToUse = spellMergeReward.CreateInitialFilter(_saveManager, _relicManager);
        List<CardState> deckState;
        // Counting happens inside try, so the filter is destroyed even if reading the deck or a
        // filter check throws.
        try
        {
            deckState = _saveManager.GetDeckState();
            int validCards = 0;
            foreach (CardState cardState in deckState)
            {
                if (filterToUse.FilterCard<CardState>(cardState, _relicManager))
                {
                    validCards++;
                }
            }
            return validCards >= spellMergeReward.numCardsToMerge;
        }
        finally
        {
            UnityEngine.Object.Destroy(filterToUse);
        }
    }

    /// <summary>
    /// Matches a comma followed by "and" (the And group, number 1) or a bare comma (the Comma
    /// group), each with its trailing whitespace, ignoring case. Because And comes first in the
    /// alternation, ", and " is consumed as one separator and "and" never ends up inside an entry.
    /// </summary>
    private static readonly Regex RegexComma = new Regex("(?i)(?<And>,\\s*and\\s+)|(?<Comma>,\\s*)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Splits an English-style list into items and hands them to the localized list formatter.
    /// Example: "red, blue, and green" matches ", " at 3 and ", and " at 9, giving entries red,
    /// blue and green with isUsingAnd true.
    /// </summary>
    private object LocalizeCommas(object[] args)
    {
        if (args == null || args.Length < 1 || args[0].GetType() != typeof(string))
        {
            Log.Error(LogGroups.Ink, $"Could not perform function {LOCALIZE_COMMAS} with arguments: {args}");
            return string.Empty;
        }

        string currentText = (string)args[0];

        var matches = RegexComma.Matches(currentText);
        // Text with no commas is returned as is, without going through the formatter.
        if (matches.Count == 0)
        {
            return currentText;
        }

        //assume most lists will have fewer than 8 items in them.
        //In the worst case, the first comma we found is before the start of the list so we want two extra slots (while strictly we only need one extra slot)
        var entries = new List<string>(capacity: 8);
        // The text before the first separator becomes the first entry, so n separators produce n +
        // 1 entries.
        entries.Add(currentText.Substring(0, matches[0].Index));

        bool isUsingAnd = false;

        for (int i = 0; i < matches.Count; ++i)
        {
            var currentMatch = matches[i];
            // A single "and" separator anywhere switches the formatter to the "and" style for the
            // whole list.
            isUsingAnd |= currentMatch.Groups[RegexComma.GroupNameFromNumber(1)].Success;

            int beginPos = currentMatch.Index + currentMatch.Length;
            // Each entry runs from the end of this separator to the start of the next one, or to
            // the end of the text for the last entry.
            int endPos = (i + 1 < matches.Count) ? matches[i + 1].Index : currentText.Length;

            entries.Add(currentText.Substring(beginPos, endPos - beginPos));
        }

        return LocalizationUtil.FormatListWithCommas(entries, isUsingAnd);
    }

    /// <summary>
    /// Passing this inspector as the context lets inkinsert parameters in the translated text
    /// resolve to text stored by SetTextInsertion.
    /// </summary>
    private object LocalizeText(object[] args)
    {
        if (args == null || args.Length < 1 || args[0].GetType() != typeof(string))
        {
            Log.Error(LogGroups.Ink, $"Could not perform function {LOCALIZE_TEXT} with arguments: {args}");
            return string.Empty;
        }

        string key = (string)args[0];

        return key.LocalizeInk(this);
    }

    /// <summary>
    /// A repeated tag overwrites the earlier text. The handler returns empty text, so calling it
    /// inline adds nothing visible to the story.
    /// </summary>
    private object SetTextInsertion(object[] args)
    {
        if (args == null || args.Length < 2 || args[0].GetType() != typeof(string) || args[1].GetType() != typeof(string))
        {
            Log.Error(LogGroups.Ink, $"Could not perform function {SET_TEXT_INSERTION} with arguments: {args}");
            return string.Empty;
        }

        string tag = (string)args[0];
        string text = (string)args[1];

        // Lowercasing here matches ParseLocalizationParameter, which lowercases the whole
        // parameter before it extracts the tag.
        _insertionText[tag.ToLowerInvariant()] = text;

        return string.Empty;
    }

    /// <summary>
    /// The argument is compared with each class's story id, not its title, and the first match is
    /// used.
    /// </summary>
    private object IsClassUnlocked(object[] args)
    {
        if (args == null || args.Length < 1 || args[0].GetType() != typeof(string))
        {
            Log.Error(LogGroups.Ink, "Could not perform function IsClassUnlocked - no valid argument.");
            return false;
        }

        string className = (string)args[0];

        var classDatas = _saveManager.GetBalanceData().GetClassDatas();

        ClassData classData = null;
        foreach (ClassData data in classDatas)
        {
            if (className.Equals(data.GetStoryID()))
            {
                classData = data;
                break;
            }
        }

        if (classData == null)
        {
            Log.Error(LogGroups.Ink, "Could not find ClassData in IsClassUnlocked with arguments: " + className);
            return false;
        }

        // A class that needs a DLC not enabled in the run's starting conditions counts as locked
        // before its unlock state is checked.
        if (classData.GetRequiredDlc() != DLC.None && !_saveManager.GetStartingConditions().GetEnabledDlcs().Contains(classData.GetRequiredDlc()))
        {
            return false;
        }

        return _saveManager.IsClassUnlockedInRun(classData);
    }

    /// <summary>
    /// Ignores its arguments and returns true as soon as any deck card is a champion card.
    /// </summary>
    private object HasChampion(object[] args)
    {
        var deckState = _saveManager.GetDeckState();
        foreach(var card in deckState)
        {
            if (card.IsChampionCard())
                return true;
        }

        return false;
    }

    /// <summary>
    /// Counts classes using IsClassUnlockedInRun only; it does not apply the DLC check that
    /// IsClassUnlocked performs.
    /// </summary>
    private object GetNumClassesUnlocked(object[] args)
    {
        return _saveManager.GetBalanceData().GetClassDatas().Where(c => _saveManager.IsClassUnlockedInRun(c)).Count();
    }
    
    #region ILocalizationParameterContext interface/impl
    /// <summary>
    /// Only parameters starting with "inkinsert:", in any case, are handled; all others return
    /// null. Example: "InkInsert: Foo " lowercases and trims to the tag "foo", which must already
    /// be stored, or the lookup logs an error and returns null.
    /// </summary>
    public TranslationToken ParseLocalizationParameter(string param)
    {
        const string prefix = "inkinsert:";

        //lowercase everything
        param = param.ToLowerInvariant();

        if (!param.StartsWith(prefix))
        {
            return null;
        }

        var tag = param.Substring(prefix.Length).Trim();

        if (!_insertionText.TryGetValue(tag, out _))
        {
            Log.Error(LogGroups.Localization, $"{nameof(InkStateInspector)}.{nameof(GetLocalizationParameterValue)}: Failed to find text for tag [{tag}] (from param [{param}])");
            return null;
        }

        // The token carries only the tag, and the text is fetched again when the value is
        // requested, so a later SetTextInsertion for the same tag changes the result.
        return new TranslationTokenInk(tag);
    }

    /// <summary>
    /// Non-Ink tokens return null. The tag in an Ink token was lowercased during parsing, so it
    /// matches the keys stored by SetTextInsertion.
    /// </summary>
    public string GetLocalizationParameterValue(TranslationToken token)
    {
        if (token.type != TranslationToken.Type.Ink)
        {
            return null;
        }

        string tag = ((TranslationTokenInk)token).tag;
        if (!_insertionText.TryGetValue(tag, out var localized))
        {
            Log.Error(LogGroups.Localization, $"{nameof(InkStateInspector)}.{nameof(GetLocalizationParameterValue)}: Failed to find text for tag [{tag}] (from param [?])");
            return null;
        }

        return localized;
    }

    /// <summary>
    /// Inserted text never supplies a plural amount.
    /// </summary>
    public int? GetLocalizationParameterPluralAmount(TranslationToken token)
    {
        return null;
    }
    #endregion
}
