/*
 * Draws one entry of the run-setup clan picker, either a clan card or a wide random-pick button,
 * from a ClanOptionData. Set rewrites every piece of state that differs between the two kinds, so
 * a view can be set again with the other kind: it picks the root, layout size, button sprite set
 * and title, then applies clan icon, unlock objective and gradient when clan data exists, and
 * finally the locked styling. The layout group drives SetActivated and the two indicator setters
 * as the highlight and chosen clan change.
 */
using DG.Tweening;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

public sealed class RunSetupClanSelectionItemUI : MonoBehaviour, IDataView<RunSetupClanSelectionLayoutUI.ClanOptionData, SaveManager>
{
    /// <summary>
    /// Preferred layout size for clan cards; random buttons use randomItemSize instead, e.g. 368 by
    /// 96 against 224 by 272 by default.
    /// </summary>
    [SerializeField, AssertNotNull]
    Vector2 clanItemSize = new Vector2(224f, 272f);

    [SerializeField, AssertNotNull]
    Vector2 randomItemSize = new Vector2(368f, 96f);

    [SerializeField, AssertNotNull]
    GameUISelectableButton button;
    public GameUISelectableButton Button => button;

    [SerializeField, AssertNotNull]
    ClassLevelMeterUI classLevelMeter;

    [SerializeField, AssertNotNull]
    TextMeshProUGUI classTitleLabel;

    [SerializeField, AssertNotNull]
    TextMeshProUGUI classRandomTitleLabel;

    [SerializeField, LocalizedTextKey]
    string randomTitleKey;

    [SerializeField, LocalizedTextKey]
    string randomLegacyEraTitleKey;

    [SerializeField, LocalizedTextKey]
    string randomYoungEraTitleKey;

    [SerializeField, AssertNotNull]
    Image clanIcon;

    [SerializeField, AssertNotNull]
    ColorSwapper clanIconColorSwapper;

    [SerializeField, AssertNotNull]
    Image randomIcon;

    [SerializeField, AssertNotNull]
    GameObject lockedRoot;

    [SerializeField, AssertNotNull]
    GameObject selectedIndicator;

    [SerializeField, AssertNotNull]
    GameObject randomSelectedIndicator;

    [SerializeField, AssertNotNull]
    ProgressionObjectiveUI progressionObjectiveUI;

    [SerializeField, AssertNotNull]
    Gradient2 clanGradient;

    [Space]
    [SerializeField, AssertNotNull]
    LayoutElement layoutElement;

    [SerializeField, AssertNotNull]
    GameObject clanRoot;

    [SerializeField, AssertNotNull]
    GameObject randomRoot;

    [SerializeField, AssertNotNull]
    Image clanTargetGraphic;

    [SerializeField, AssertNotNull]
    Image randomTargetGraphic;

    [SerializeField, AssertNotNull]
    Sprite clanSelectedSprite;

    [SerializeField, AssertNotNull]
    Sprite clanPressedSprite;

    [SerializeField, AssertNotNull]
    Sprite clanDisabledSprite;

    [SerializeField, AssertNotNull]
    Sprite randomSelectedSprite;

    [SerializeField, AssertNotNull]
    Sprite randomPressedSprite;

    [SerializeField, AssertNotNull]
    Sprite randomDisabledSprite;

    /// <summary>
    /// Locked clans fade their title to one third opacity; only the alpha differs between the two
    /// colours.
    /// </summary>
    readonly Color lockedColor = new Color(1f, 1f, 1f, 0.333f);
    readonly Color unlockedColor = new Color(1f, 1f, 1f, 1f);

    public RunSetupClanSelectionLayoutUI.ClanOptionData ClassOptionData { get; private set; }
    
    /// <summary>
    /// Reads the locked root's active flag, so it reflects whatever the most recent Set applied,
    /// also after Clear.
    /// </summary>
    public bool IsLocked => lockedRoot.activeSelf;
    
    public void Set(RunSetupClanSelectionLayoutUI.ClanOptionData setData, SaveManager saveManager, int index)
    {
        ClassOptionData = setData;

        gameObject.SetActive(true);

        if (ClassOptionData.IsRandom)
        {
            clanRoot.SetActive(false);
            randomRoot.SetActive(true);

            layoutElement.preferredWidth = randomItemSize.x;
            layoutElement.preferredHeight = randomItemSize.y;

            // Both branches assign transition, sprite set and target graphic, because the one
            // button serves both roots and must swap onto the visible one; highlighted and
            // selected share a sprite, so hover and keyboard selection look alike.
            button.transition = Selectable.Transition.SpriteSwap;
            button.spriteState = new SpriteState
            {
                disabledSprite = randomDisabledSprite,
                highlightedSprite = randomSelectedSprite,
                pressedSprite = randomPressedSprite,
                selectedSprite = randomSelectedSprite
            };
            button.targetGraphic = randomTargetGraphic;

            // The plain random key is the default; the two era-limited random ids pick their own
            // title keys.
            var splitTitle = randomTitleKey;
            if (ClassOptionData.randomId == RunSetupClanSelectionLayoutUI.RandomIdLegacyEraOnly)
                splitTitle = randomLegacyEraTitleKey;
            else if (ClassOptionData.randomId == RunSetupClanSelectionLayoutUI.RandomIdYoungEraOnly)
                splitTitle = randomYoungEraTitleKey;
            classRandomTitleLabel.gameObject.SetActive(true);
            TextMeshProHelper.SetLocKey(classRandomTitleLabel, splitTitle);

            classTitleLabel.gameObject.SetActive(false);
            // Emptying the meter before hiding it leaves no earlier clan's level in it.
            classLevelMeter.ShowEmpty();
            classLevelMeter.gameObject.SetActive(false);
        }
        else
        {
            clanRoot.SetActive(true);
            randomRoot.SetActive(false);

            layoutElement.preferredWidth = clanItemSize.x;
            layoutElement.preferredHeight = clanItemSize.y;

            button.transition = Selectable.Transition.SpriteSwap;
            button.spriteState = new SpriteState
            {
                disabledSprite = clanDisabledSprite,
                highlightedSprite = clanSelectedSprite,
                pressedSprite = clanPressedSprite,
                selectedSprite = clanSelectedSprite
            };
            button.targetGraphic = clanTargetGraphic;

            // Guarded because clanData may be null for a non-random entry.
            var titleKey = ClassOptionData.clanData != null ? ClassOptionData.clanData.GetTitleKey() : string.Empty;
            TextMeshProHelper.SetLocKey(classTitleLabel, titleKey);
            classRandomTitleLabel.gameObject.SetActive(false);

            classLevelMeter.Set(ClassOptionData.clanData, saveManager);
        }

        // Skipped for random options, which carry no clan data; their clan icon is hidden just
        // below.
        if (ClassOptionData.clanData != null)
        {
            clanIcon.sprite = ClassOptionData.clanData.GetIconMedium();

            var unlockCriteria = ClassOptionData.clanData.GetUnlockCriteria();
            progressionObjectiveUI.Set(unlockCriteria, saveManager);

            var clanGradient = ClassOptionData.clanData.GetUIColorGradient();
            this.clanGradient.EffectGradient = clanGradient;
        }

        clanIcon.gameObject.SetActive(!ClassOptionData.IsRandom);
        randomIcon.gameObject.SetActive(ClassOptionData.IsRandom);

        // Locked state uses the colour swapper's alternative colour on the icon and the faded
        // title colour; both are reset explicitly in the unlocked branch.
        if (ClassOptionData.isLocked)
        {
            lockedRoot.SetActive(true);
            clanIconColorSwapper.SetAlternativeColor(true);
            classTitleLabel.color = lockedColor;
        }
        else
        {
            lockedRoot.SetActive(false);
            clanIconColorSwapper.SetAlternativeColor(false);
            classTitleLabel.color = unlockedColor;
        }

        // The objective is always hidden after Set; SetActivated is what reveals it for a locked,
        // highlighted entry.
        progressionObjectiveUI.gameObject.SetActive(false);

        // For random options this repeats the earlier hide; for clans it shows the title again
        // after a random setup hid it.
        classTitleLabel.gameObject.SetActive(!ClassOptionData.IsRandom);
    }

    public void Clear()
    {
        progressionObjectiveUI.gameObject.SetActive(false);
        // With no data, SetActivated keeps the objective hidden because its condition needs
        // non-null data.
        ClassOptionData = null;
    }

    public void SetActivated(bool activated)
    {
        // Example: highlighting a locked clan shows its unlock objective, while highlighting an
        // unlocked clan or a random option hides it.
        bool showProgressionObjective = activated && ClassOptionData != null && ClassOptionData.isLocked;
        progressionObjectiveUI.gameObject.SetActive(showProgressionObjective);
    }

    public void SetSelectedIndicator(bool selected)
    {
        selectedIndicator.SetActive(selected);
    }

    public void SetRandomSelectedIndicator(bool selected)
    {
        randomSelectedIndicator.SetActive(selected);
    }
}
