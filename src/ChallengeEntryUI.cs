/*
 * Fills one row of a challenge list from a ChallengeData and the player's save. The row shows the
 * share code, chosen classes, covenant level and pyre heart. It also shows as many mutator icons
 * as there are slots, the creator name, the entry count, and either a rank or an in-progress
 * marker. A null challenge routes to Clear, which hides the row and nulls the ChallengeData that
 * ChallengesSection checks before routing button input.
 */
using LansaLix;
using LansaLix.Logging;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class ChallengeEntryUI : MonoBehaviour, IDataView<ChallengeData, SaveManager> {

    [SerializeField] private AllGameData allGameData;
    [SerializeField] private LansaLix.GameUISelectableButton button;
    [SerializeField] private LansaLix.ColorSwapper backgroundColorSwapper;

    [SerializeField] private TextMeshProUGUI sharecodeLabel;
    [SerializeField] private ChosenClassesUI classesUI;
    [SerializeField] private ChallengeCovenantUI covenantLevelUI;
    [SerializeField] private PyreHeartInfoUI pyreHeartInfoUI;
    [SerializeField] private List<RelicIconUI> mutatorIcons = new List<RelicIconUI>();
    [SerializeField] private TextMeshProUGUI creatorLabel;
    [SerializeField] private TextMeshProUGUI entriesLabel;
    [SerializeField] private TextMeshProUGUI rankLabel;
    [SerializeField] private Image inProgressRunFlag;

    public LansaLix.GameUISelectableButton Button => button;
    public ChallengeData ChallengeData { get; private set; }
    public string Sharecode { get; private set; } = string.Empty;

    public void Set(ChallengeData data, SaveManager saveManager, int index) {
        if (data == null) {
            Clear();
            return;
        }
        gameObject.SetActive(true);
        ChallengeData = data;

        // Alternates the row background by parity: indices 0, 2 and 4 take color 0, while 1, 3 and
        // 5 take color 1.
        backgroundColorSwapper.SetColor(index % 2);
        InitiatorData initiator = data.GetInitiatorData();
        Sharecode = initiator.ShareCode;
        TextMeshProHelper.SetTextSafe(sharecodeLabel, initiator.ShareCode);

        StartingConditions startingConditions = data.GetStartingConditionsCopy();
        ClassData mainClass = allGameData.FindClassData(startingConditions.ClassId);
        ClassData subClass = allGameData.FindClassData(startingConditions.SubclassId);
        // Unlock flags come from the passed save manager, not from the challenge data.
        bool mainClassUnlocked = saveManager.IsClassUnlockedInMetagame(mainClass);
        bool subClassUnlocked = saveManager.IsClassUnlockedInMetagame(subClass);
        classesUI.Set(mainClass, subClass, startingConditions.ClassLevel, startingConditions.SubclassLevel,
            startingConditions.MainChampionIndex, startingConditions.SubChampionIndex,
            mainClassUnlocked, subClassUnlocked,
            saveManager.GetMainChampionData()?.championCardData.GetName(),
            saveManager.GetSubChampionData()?.championCardData.GetName());

        // At ascension level 0 the covenant widget is hidden but still receives the level and DLC
        // list.
        covenantLevelUI.gameObject.SetActive(startingConditions.AscensionLevel > 0);
        covenantLevelUI.SetLevel(startingConditions.AscensionLevel, startingConditions.EnabledDlcs);

        CharacterData characterData = allGameData.FindCharacterData(startingConditions.PyreCharacterId);
        pyreHeartInfoUI.Set(characterData, false);

        // The pooled list goes back to the pool when the using block ends, so every use of
        // mutatorRelicDatas stays inside it.
        using (GenericPools.GetList<RelicData>(out var mutatorRelicDatas)) {
            foreach (var mutatorDataGuid in startingConditions.Mutators) {
                MutatorData mutatorData = allGameData.FindMutatorData(mutatorDataGuid);
                // A GUID that resolves to no mutator is logged and skipped, so the mutators after
                // it move up into earlier icon slots.
                if (mutatorData == null) {
                    Log.Warning(LogGroups.UI,
                        "Cannot find MutatorData with GUID " +
                        $"{mutatorDataGuid} for challenge {initiator.ShareCode}");

                    continue;
                }
                mutatorRelicDatas.Add(mutatorData);
            }

            // All icons are hidden first so slots filled by an earlier Set don't stay visible. The
            // loop then shows the smaller of the two counts: 5 mutators and 3 icons show only the
            // first 3.
            mutatorIcons.ForEach(ui => ui.gameObject.SetActive(false));
            for (int m = 0; m < mutatorRelicDatas.Count && m < mutatorIcons.Count; m++) {
                RelicIconUI mutatorIcon = mutatorIcons[m];
                RelicData mutatorData = mutatorRelicDatas[m];
                mutatorIcon.gameObject.SetActive(true);
                mutatorIcon.Set(mutatorData, m);
                mutatorIcon.SetStatusEffectManager(StatusEffectManager.Instance);
            }

            // In streamer mode another player's name is replaced by one derived from their
            // platform user id. The local player's own challenges keep the display name.
            if (saveManager.GetPreferencesManager().StreamerModeEnabled &&
                initiator.GetPlatformUserId() != AppManager.PlatformServices.GetPlayerUniquePlatformID()) {
                string streamSafeCreatorName = StreamSafeIdUtility.GetStreamSafeName(initiator.GetPlatformUserId() ?? string.Empty);
                TextMeshProHelper.SetTextSafe(creatorLabel, streamSafeCreatorName);
            } else {
                TextMeshProHelper.SetTextSafe(creatorLabel, initiator.GetPlatformUserDisplayName());
            }
            TextMeshProHelper.SetTextSafe(entriesLabel, data.GetLeaderboardEntryCount().ToString());

            // A rank above -1 shows as, for example, #12. Otherwise the label is blank, and the
            // in-progress flag appears only if the save holds a share run for this code.
            var targetPlayerRank = data.GetTargetPlayerRank();
            bool hasRunInProgress = false;
            if (targetPlayerRank > -1) {
                TextMeshProHelper.SetTextSafe(rankLabel, targetPlayerRank > -1 ? "#" + targetPlayerRank : "-");
            } else {
                TextMeshProHelper.SetTextSafe(rankLabel, string.Empty);
                hasRunInProgress = saveManager.HasRun(RunType.Share, initiator.ShareCode);
            }
            inProgressRunFlag.gameObject.SetActive(hasRunInProgress);
        }
    }

    public void Clear() {
        gameObject.SetActive(false);
        ChallengeData = null;
        Sharecode = string.Empty;
    }
}
