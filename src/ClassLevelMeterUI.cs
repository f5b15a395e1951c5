/*
 * Shows a class level and an XP meter, and also acts as a tooltip provider for that meter. Set
 * picks between an unlocked view with level and XP and an empty locked view, based on unlock
 * status and DLC availability. It then rebuilds Tooltips from an optional informational entry and
 * a next-level unlock preview. The preview goes to the optional label when one is assigned and
 * into a tooltip otherwise. ShowXp can also be called directly with explicit values; it lets the
 * balance data adjust level and XP before showing them.
 */
using System.Collections.Generic;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

public sealed class ClassLevelMeterUI : GameUISelectable, ITooltipProvider
{
    public List<TooltipContent> Tooltips { get; } = new List<TooltipContent>();

    public Signal ClearTooltipsSignal { get; } = new Signal();

    public bool TooltipsEnabled
    {
        get
        {
            // Set still fills Tooltips when this is false; the flag only reports whether tooltips
            // should be used.
            return this.enableTooltips;
        }
    }

    public TooltipSide TooltipSide
    {
        get
        {
            return TooltipSide.HorizontalAuto;
        }
    }

    public float TooltipSidePivot
    {
        get
        {
            return 0.5f;
        }
    }

    public float TooltipAdditionalOffset
    {
        get
        {
            return 0f;
        }
    }

    public float TooltipDelay
    {
        get
        {
            return 0f;
        }
    }

    public void Set(ClassData classData, SaveManager saveManager)
    {
        // A null class counts as DLC-available, so the unlock check alone decides that case.
        bool isDlcAvailable = classData == null || saveManager.IsDlcAvailableWhenStartingRun(classData.GetRequiredDlc());
        bool isUnlocked = saveManager.IsClassUnlockedInMetagame(classData, false) && isDlcAvailable;
        // Without a class, the level used for the preview is 0.
        int classLevel = (classData != null) ? saveManager.GetClassLevelInMetagame(classData.GetID()) : 0;
        if (classData != null && isUnlocked)
        {
            int classXP = saveManager.GetClassXP(classData.GetID());
            this.ShowXp(classLevel, classXP, isUnlocked, saveManager.GetBalanceData());
            this.lockIcon.gameObject.SetActive(false);
        }
        else
        {
            this.ShowEmpty();
        }
        // Tooltips are rebuilt on every Set, so entries never pile up across calls.
        this.Tooltips.Clear();
        // The informational entry is added only when its key has a translation.
        if (this.informationalTooltipContentKey.HasTranslation())
        {
            this.Tooltips.Add(new TooltipContent(this.tooltipTitleKey.Localize(null), this.informationalTooltipContentKey.Localize(null), TooltipDesigner.TooltipDesignType.Default, null, false, false));
        }
        string unlockPreview = (classData != null) ? classData.GetLocalizedClassUnlockPreview(classLevel) : string.Empty;
        if (!string.IsNullOrEmpty(unlockPreview))
        {
            string previewText = string.Format(this.nextLevelPreviewFormatKey.Localize(null), unlockPreview.Localize(null));
            // An assigned label takes the preview instead of the tooltip, so the preview never
            // appears in both places.
            if (this.optionalNextLevelPreviewLabel != null)
            {
                this.optionalNextLevelPreviewLabel.SetTextSafe(previewText, true);
                return;
            }
            this.Tooltips.Add(new TooltipContent(this.tooltipTitleKey.Localize(null), previewText, TooltipDesigner.TooltipDesignType.Default, null, false, false));
            return;
        }
        else
        {
            if (this.optionalNextLevelPreviewLabel != null)
            {
                // With no preview to show, the label is blanked so it does not keep the previous
                // class's text.
                this.optionalNextLevelPreviewLabel.SetTextSafe(string.Empty, true);
                return;
            }
            return;
        }
    }

    public void ShowXp(int level, int xp, bool isUnlocked, BalanceData balanceData)
    {
        this.lockIcon.gameObject.SetActive(!isUnlocked);
        // Level and XP are adjusted in place by the balance data, so the displayed level can
        // differ from the level passed in.
        balanceData.ApplyClassXP(ref level, ref xp);
        this.levelLabel.SetTextSafe(level.ToString(), true);
        // At the last level, the meter is shown full with the max-level text instead of an XP
        // fraction.
        if (balanceData.HasNextClassLevel(level))
        {
            int num = balanceData.GetXPRequiredForNextClassLevel(level);
            this.xpMeter.ShowValueOutOfTotal(xp, num);
            return;
        }
        this.xpMeter.ShowContent(1f, this.maxLevelKey.Localize(null));
    }

    public void ShowEmpty()
    {
        // The empty view shows a dash, an empty meter and the lock icon.
        this.levelLabel.SetTextSafe("-", true);
        this.xpMeter.ShowContent(0f, string.Empty);
        this.lockIcon.gameObject.SetActive(true);
    }

    
    [SerializeField]
    [AssertNotNull]
    private TextMeshProUGUI levelLabel;

    [SerializeField]
    [AssertNotNull]
    private MeterUI xpMeter;

    [SerializeField]
    [FormerlySerializedAs("nextLevelPreviewLabel")]
    private TextMeshProUGUI optionalNextLevelPreviewLabel;

    [SerializeField]
    [AssertNotNull]
    private Image lockIcon;

    [SerializeField]
    private bool enableTooltips = true;

    [Space]
    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string maxLevelKey = string.Empty;

    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string tooltipTitleKey = string.Empty;

    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string nextLevelPreviewFormatKey = string.Empty;

    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string informationalTooltipContentKey = string.Empty;
}
