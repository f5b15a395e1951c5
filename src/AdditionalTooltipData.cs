/*
 * Serializable settings for one extra tooltip: localized title and description keys with a display
 * style, an optional status-effect id or character trigger chosen by flags, and flags for
 * secondary placement and for hiding it in the train room UI.
 */
using System;
using UnityEngine;

[Serializable]
public class AdditionalTooltipData
{
  [LocalizedTextKeyAttribute(true, true)]
  public string titleKey;
  [LocalizedTextKeyAttribute(true, true)]
  public string descriptionKey;
  [Tooltip("Optionally, display a status effect for this tooltip instead of a custom title and description. Style will be ignored as well.")]
  public bool isStatusTooltip;
  public string statusId;
  public bool isTriggerTooltip;
  public CharacterTriggerData.Trigger trigger;
  public TooltipDesigner.TooltipDesignType style = TooltipDesigner.TooltipDesignType.Keyword;
  public bool allowSecondaryPlacement;
  public bool hideInTrainRoomUI;
}
