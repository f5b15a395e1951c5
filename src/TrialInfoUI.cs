/*
 * Shows either a trial's reward or a relic unlock in one widget, with an icon, a title and a
 * tooltip. Clear hides the object, and each Set overload shows it and fills the fields it has data
 * for.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class TrialInfoUI : MonoBehaviour, IDataView<TrialData, TrialInfo>, IDataViewBase
{
    [SerializeField]
    private Image rewardIcon;

    [SerializeField]
    private TMP_Text rewardTitleLabel;

    [SerializeField]
    private TooltipProviderComponent tooltipProvider;

    public void Clear()
    {
        base.gameObject.SetActive(value: false);
    }

    public void Set(TrialData data, TrialInfo activeTrialInfo, int index = 0)
    {
        // With null data the active state is left unchanged, so callers use Clear to hide the
        // widget.
        if (data != null)
        {
            base.gameObject.SetActive(value: true);
            // The reward depends on the active trial info; when none is grantable the widget is
            // shown with its earlier label, icon and tooltip unchanged.
            RewardData grantableReward = data.GetGrantableReward(activeTrialInfo);
            if (grantableReward != null)
            {
                if (rewardTitleLabel != null)
                {
                    // The title is passed as a key and localized by SetTextSafe, while the
                    // description key is localized here first.
                    rewardTitleLabel.SetTextSafe(grantableReward.RewardTitle, localize: true);
                }
                if (rewardIcon != null)
                {
                    rewardIcon.sprite = grantableReward.RewardSprite;
                }
                if (grantableReward.RewardDescriptionKey != null)
                {
                    // A null title leaves only the tooltip body set.
                    tooltipProvider.SetTooltipLocalized(null, grantableReward.RewardDescriptionKey.Localize());
                }
            }
        }
    }

    public void Set(TfbUnlockRelicData setRelicData, string descriptionText)
    {
        base.gameObject.SetActive(value: true);
        // The text is used as given, without localization.
        rewardTitleLabel.SetTextSafe(descriptionText, localize: false);
        if (rewardIcon != null)
        {
            // With no relic the icon is hidden and its sprite set to null.
            rewardIcon.enabled = setRelicData != null;
            rewardIcon.sprite = GameObjectUtil.OrNull(setRelicData)?.GetIcon();
        }
        // Without a relic the tooltip keeps its earlier content.
        if (setRelicData != null)
        {
            tooltipProvider.SetTooltipLocalized(setRelicData.GetNameKey().Localize(), setRelicData.GetDescriptionKey().Localize());
        }
    }
}
