/*
 * Banner for one main clan and subclan pairing that shows the highest covenant level won with it.
 * It also plays a sheen picked by that level and shows per-champion crowns at the maximum level.
 * Set binds the win data and builds the tooltip, and RefreshCovenantLevels redraws everything from
 * currentCovenantLevels whenever a level changes. For a checklist change, TrySetChangeData first
 * shows the old level, and AnimateChangeCoroutine later swaps in the new one mid-tween. A maximum
 * level of -1 means no win yet and draws the locked look.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class SubclanVictoryItem : MonoBehaviour, IDataView<SubclanVictoryItem.Data>
{
    /// <summary>
    /// The full constructor reads one win entry per champion index, 0 and 1, from the save.
    /// </summary>
    public class Data
    {
        public ClassData mainClassData;
        public ClassData subClassData;

        public List<MetagameSaveData.ClassCombinationWinData> covenantLevels;
        public Data() { }

        public Data(ClassData mainClassData, ClassData subClassData, MetagameSaveData metagameSave)
        {
            this.mainClassData = mainClassData;
            this.subClassData = subClassData;

            covenantLevels = new List<MetagameSaveData.ClassCombinationWinData>();
            covenantLevels.Add(metagameSave.GetClassCombinationWinAscensionLevel(mainClassData.GetID(), subClassData.GetID(), 0));
            covenantLevels.Add(metagameSave.GetClassCombinationWinAscensionLevel(mainClassData.GetID(), subClassData.GetID(), 1));
        }
    }

    public Data data { get; private set; }

    [SerializeField] private Transform flagRoot;
    [SerializeField] private Animator bannerSheen;
    [SerializeField] private Image subBackground;
    [SerializeField] private Image subIcon;

    [SerializeField] private Image chevronImage;

    [SerializeField] private List<GameObjectSwapper> maxVictoryCrowns;

    [Space]
    [SerializeField] private CanvasGroup covenantLevelRoot;
    [SerializeField] private Image covenantIcon;
    [SerializeField] private TMPro.TMP_Text covenantLevelLabel;
    [SerializeField] private bool hideCovenantWhenShowingCrowns;

    [SerializeField] private TooltipProviderComponent tooltipProvider;

    [Header("Locked banner colors")]
    [SerializeField] private Color lockedSubBackgroundColor;
    [SerializeField] private Color lockedIconColor;

    [Header("Text colors")]
    [SerializeField] private Color defaultTextColor;
    [SerializeField] private Color lockedTextColor;

    [Header("Banner sheen animation")]
    [SerializeField] private List<BannerSheenAnimationLevelCutoffs> bannerSheenAnimations;
    /// <summary>
    /// One sheen cutoff: animationName plays when the covenant level is at least minLevel.
    /// </summary>
    [Serializable]
    private struct BannerSheenAnimationLevelCutoffs
    {
        public string animationName;
        public int minLevel;
    }

    [Header("Tooltip content")]
    [SerializeField] [LocalizedTextKey] private string tooltipTitleFormat;
    [SerializeField] [LocalizedTextKey] private string lockedTooltipTitleFormat;
    [SerializeField] [LocalizedTextKey] private string covenantRankFormat;
    [SerializeField] [LocalizedTextKey] private string covenantRankFormatWithTfbVictory;
    private StringBuilder tooltipStringBuilder = new();

    private ChecklistChangeData changeData;
    private string targetBannerAnim;

    /// <summary>
    /// Per-champion entries as currently drawn; after Set this is the same list object as
    /// data.covenantLevels.
    /// </summary>
    private List<MetagameSaveData.ClassCombinationWinData> currentCovenantLevels = new List<MetagameSaveData.ClassCombinationWinData>();

    /// <summary>
    /// Replays a sheen chosen while inactive, since TryPlayBannerAnim plays only when the object is
    /// active in the hierarchy.
    /// </summary>
    private void OnEnable()
    {
        TryPlayBannerAnim();
    }

    public void Set(Data data, int index)
    {
        if (data == null)
        {
            Clear();
            return;
        }

        gameObject.SetActive(true);
        this.data = data;
        subIcon.sprite = data.subClassData.GetIconSilhouette();

        currentCovenantLevels = data.covenantLevels;
        RefreshCovenantLevels();

        if (tooltipProvider)
        {
            // No entry above -1 means no recorded win, so the locked title format is used and
            // placed in the body with no title.
            bool showingLockedTooltip = GetMaxLevel() == -1;

            string titleContent = string.Format((showingLockedTooltip ? lockedTooltipTitleFormat : tooltipTitleFormat).Localize(), data.mainClassData.GetTitle(), data.subClassData.GetTitle());
            if (!showingLockedTooltip)
            {
                tooltipStringBuilder.Clear();
                // One line per champion whose level is above 0, pairing the champion card name
                // with the rank text; Tfb victories use their own format. Levels [4, 0] give a
                // line only for champion 0.
                for (int i = 0; i < data.covenantLevels.Count; i++)
                {
                    if (data.covenantLevels[i].highestAscensionLevel > 0)
                    {
                        bool isTfbVictory = data.covenantLevels[i].isTfbVictory;
                        tooltipStringBuilder.AppendFormat("TextFormat_Colon".Localize(), data.mainClassData.GetChampionData(i)?.championCardData?.GetName(), string.Format((isTfbVictory ? covenantRankFormatWithTfbVictory : covenantRankFormat).Localize(), data.covenantLevels[i].highestAscensionLevel));
                        tooltipStringBuilder.AppendLine();
                    }
                }

                tooltipProvider.SetTooltipLocalized(titleContent, tooltipStringBuilder.ToString(), TooltipDesigner.TooltipDesignType.DefaultWide);
            }
            else
            {
                tooltipProvider.SetTooltipLocalized(null, titleContent, TooltipDesigner.TooltipDesignType.DefaultWide);
            }
        }

        // A pending change is dropped, so AnimateChangeCoroutine does nothing until
        // TrySetChangeData runs again.
        changeData = null;
    }

    private void SetCovenantLevelForChampion(int value, int championIndex)
    {
        // The write goes into the shared list, so the entry inside data.covenantLevels changes
        // too.
        currentCovenantLevels[championIndex].highestAscensionLevel = value;
        RefreshCovenantLevels();
    }

    private int GetMaxLevel()
    {

        // Starting at -1, an empty list or all entries at -1 yield -1; levels [3, 7] yield 7.
        int maxLevel = -1;
        foreach (var winData in currentCovenantLevels)
        {
            maxLevel = winData.highestAscensionLevel > maxLevel ? winData.highestAscensionLevel : maxLevel;
        }
        return maxLevel;
    }

    private void RefreshCovenantLevels()
    {
        int maxLevel = GetMaxLevel();
        bool showingLockedVariation = maxLevel == -1;

        subBackground.color = showingLockedVariation ? lockedSubBackgroundColor : data.subClassData.GetUIColorDark();
        subIcon.color = showingLockedVariation ? lockedIconColor : data.subClassData.GetUIColor();
        chevronImage.color = showingLockedVariation ? lockedIconColor : data.subClassData.GetUIColor();

        covenantIcon.enabled = !showingLockedVariation;
        covenantLevelLabel.enabled = !showingLockedVariation;
        // Level 0 uses the locked text color and 1 or more the default. The label is capped at
        // MAX_ASCENSION_LEVEL, so any higher level shows the cap.
        if (!showingLockedVariation)
        {
            Color textColor = maxLevel == 0 ? lockedTextColor : defaultTextColor;
            covenantIcon.color = textColor;
            covenantLevelLabel.color = textColor;

            int maxLevelToShow = Mathf.Min(maxLevel, MetagameSaveData.MAX_ASCENSION_LEVEL);
            covenantLevelLabel.SetTextSafe(maxLevelToShow.FormatNumber());
        }

        SetUpBannerOutline(maxLevel);

        // Crowns appear once any champion reaches the maximum. Each crown follows its own champion
        // index: a Tfb victory beats a max-level victory, and a champion below max gets the
        // shadow.
        bool showCrowns = maxLevel >= MetagameSaveData.MAX_ASCENSION_LEVEL;
        for (int i = 0; i < maxVictoryCrowns.Count; i++)
        {
            maxVictoryCrowns[i].gameObject.SetActive(showCrowns);
            if (showCrowns)
            {
                CrownState crownState = CrownState.Shadow;
                if (CombinationIsTfbVictory(i))
                {
                    crownState = CrownState.TfbCrown;
                }
                else if (ShowingMaxLevelVictory(i))
                {
                    crownState = CrownState.NormalCrown;
                }

                maxVictoryCrowns[i].SetState((int)crownState);
            }
        }

        if (showCrowns && hideCovenantWhenShowingCrowns)
        {
            covenantIcon.enabled = false;
            covenantLevelLabel.enabled = false;
        }
    }

    private enum CrownState
    {
        Shadow,
        NormalCrown,
        TfbCrown
    }

    public void Clear()
    {
        gameObject.SetActive(false);
    }

    public bool ShowingMaxLevelVictory(int championIndex)
    {
        return currentCovenantLevels.GetValueOrDefault(championIndex).highestAscensionLevel >= MetagameSaveData.MAX_ASCENSION_LEVEL;
    }

    public bool CombinationIsTfbVictory(int championIndex)
    {
        return currentCovenantLevels.GetValueOrDefault(championIndex).isTfbVictory;
    }

    private void SetUpBannerOutline(int covenantLevel)
    {
        // The first entry in list order whose minLevel is reached wins. With cutoffs listed as 10
        // then 5, level 7 plays the 5 entry. If none match, the sheen is hidden and its target
        // cleared.
        foreach (BannerSheenAnimationLevelCutoffs info in bannerSheenAnimations)
        {
            if (covenantLevel >= info.minLevel)
            {
                bannerSheen.gameObject.SetActive(true);
                targetBannerAnim = info.animationName;
                TryPlayBannerAnim();
                return;
            }
        }

        targetBannerAnim = null;
        bannerSheen.gameObject.SetActive(false);
    }

    private void TryPlayBannerAnim()
    {
        if (bannerSheen.gameObject.activeInHierarchy && targetBannerAnim != null)
        {
            bannerSheen.Play(targetBannerAnim, 0);
        }
    }

    public bool TrySetChangeData(ChecklistChangeData changeData)
    {
        // Both ids must match, and changeData.level serves as the champion index. The old value is
        // drawn at once so the animation starts from it.
        if (changeData.mainClassId == data.mainClassData.GetID()
            && changeData.subClassId == data.subClassData.GetID())
        {
            this.changeData = changeData;

            SetCovenantLevelForChampion(changeData.oldValue, changeData.level);
            return true;
        }

        return false;
    }

    public IEnumerator AnimateChangeCoroutine(BalanceData.ChecklistChangeAnimationTiming timing, Action<Vector3> changeAppliedCallback)
    {
        if (changeData == null)
        {
            yield break;
        }

        // An old value of -1 means no prior win, so the level fades in over twice the duration
        // instead of shrinking and popping back.
        bool fromLocked = changeData.oldValue == -1;

        float duration = timing.changeAnimationDuration;

        // Fade in
        if (fromLocked)
        {
            covenantLevelRoot.alpha = 0;
            covenantLevelRoot.DOFade(1, duration * 2);
        }
        // Pop
        else
        {
            covenantLevelRoot.transform.DOScale(0.25f, duration);
        }

        if (changeData.isTfbVictory)
        {
            maxVictoryCrowns[changeData.level].transform.DOScale(2.5f, duration);
        }

        // Waits for the flag to reach 1.1, so the new value appears at the peak of the scale-up.
        yield return flagRoot.DOScale(1.1f, duration).SetEase(Ease.InOutQuad).WaitForCompletion();

        SetCovenantLevelForChampion(changeData.newValue, changeData.level);
        // The callback gets the banner's position when fading in from locked, otherwise the level
        // root's position.
        changeAppliedCallback(fromLocked ? transform.position : covenantLevelRoot.transform.position);

        if (!fromLocked)
        {
            covenantLevelRoot.transform.DOScale(1, duration).SetEase(Ease.OutBack);
        }

        if (changeData.isTfbVictory)
        {
            maxVictoryCrowns[changeData.level].transform.DOScale(1f, duration);
        }

        yield return flagRoot.DOScale(1, duration).SetEase(Ease.OutBack).WaitForCompletion();

        yield return CoreUtil.WaitForSecondsOrBreak(timing.changeAnimationSpacing);
    }
}
