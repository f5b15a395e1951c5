/*
 * Fills an icon, a title, a description and a description tooltip from a RewardData; null data
 * hides the view instead.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

public class RewardIconUI : MonoBehaviour, IDataView<RewardData>, IDataViewBase
{
  [SerializeField]
  private Image icon;
  [FormerlySerializedAs("label")]
  [SerializeField]
  private TMP_Text titleLabel;
  [SerializeField]
  private TMP_Text descriptionLabel;
  [SerializeField]
  private TooltipProviderComponent tooltipProvider;

  public Image Icon => this.icon;

  /// <summary>
  /// The icon is hidden when there is no sprite and is sized natively otherwise. Tooltips are
  /// cleared on every call, and a new one is added only when the description is non-empty.
  /// </summary>
  public void Set(RewardData data, int index = 0)
  {
    if (data == null)
    {
      this.Clear();
    }
    else
    {
      this.gameObject.SetActive(true);
      if (this.icon)
      {
        this.icon.sprite = data.RewardSprite;
        this.icon.gameObject.SetActive(this.icon.sprite != null);
        if (this.icon.sprite != null)
          this.icon.SetNativeSize();
      }
      TMP_Text titleText = titleLabel.OrNull();
      if (titleText != null)
        titleText.SetTextSafe(data.RewardTitle);
      TMP_Text descriptionText = descriptionLabel.OrNull();
      if (descriptionText != null)
        descriptionText.SetTextSafe(data.RewardDescription);
      if (!this.tooltipProvider)
        return;
      this.tooltipProvider.ClearTooltips();
      if (string.IsNullOrEmpty(data.RewardDescription))
        return;
      this.tooltipProvider.AddTooltip(new TooltipContent(null, data.RewardDescription), false);
    }
  }

  public void Clear() => this.gameObject.SetActive(false);

  /// <summary>
  /// Forwards the side straight to the tooltip provider.
  /// </summary>
  public void SetTooltipSide(TooltipSide side) => this.tooltipProvider.SetTooltipSide(side);
}
