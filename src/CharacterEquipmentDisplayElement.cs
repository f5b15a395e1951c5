/*
 * Unity UI element for one piece of equipment. Set fills the tooltip and icon from the equipment
 * card. SetEquipmentCountLabel shows an equipped/limit count. SetEquipmentBeingReplaced and
 * ClearEquipmentBeingReplaced show or hide the icon of equipment about to be swapped out.
 * ShowingEquipmentToReplace reads that container's active state, so it stays true until
 * ClearEquipmentBeingReplaced runs.
 */
using LansaLix;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class CharacterEquipmentDisplayElement : MonoBehaviour
{
    [SerializeField]
    private TooltipProviderComponent tooltipProvider = default;

    [SerializeField]
    private Image icon = default;

    [SerializeField]
    private TextMeshProUGUI equipmentCountLabel = default;

    [SerializeField]
    private Transform equipmentToRemoveContainer = default;

    [SerializeField]
    private Image equipmentToRemoveIcon = default;

    public Image IconImage => icon;

    /// <summary>
    /// Last values passed to SetEquipmentCountLabel, kept so the label text is rebuilt only when
    /// they change.
    /// </summary>
    private int numEquipmentCurrentlyEquipped;

    private int equipmentLimit;

    public bool ShowingEquipmentToReplace => equipmentToRemoveContainer.gameObject.activeSelf;

    public void Set(CardState equipmentCardState)
    {
        TooltipContent equipmentTooltipConent = TooltipUI.GetEquipmentContent(equipmentCardState);

        tooltipProvider.SetTooltipLocalized(equipmentTooltipConent.title, equipmentTooltipConent.body);

        CardUpgradeData primaryUpgradeData;
        
        // Without a primary upgrade icon, the current sprite is left as it was.
        if (equipmentCardState.TryGetPrimaryUpgradeForEquipment(out primaryUpgradeData) && primaryUpgradeData.GetUpgradeIcon() != null)
        {
            icon.sprite = primaryUpgradeData.GetUpgradeIcon();
        }

        // Returning here keeps the base tooltip and icon but adds no upgrade tooltips.
        if (AllGameManagers.Instance == null)
        {
            /// This could occur when we first load into the game and recreate the equipment bar
            return;
        }

        AllGameData allGameData = AllGameManagers.Instance.GetAllGameData();

        // The pooled list is used only inside this block. It collects upgrades granted through
        // effect parameters and upgrades applied to the card, looked up by id, and skips empty ids
        // and ids with no data.
        using (GenericPools.GetList(out List<CardUpgradeData> upgradeDataInEquipment))
        {
            foreach (var effectState in equipmentCardState.GetEffects())
            {
                CardUpgradeData cardUpgradeData = effectState.GetParamCardUpgradeData();

                if (cardUpgradeData != null)
                {
                    upgradeDataInEquipment.Add(cardUpgradeData);
                }
            }

            foreach (CardUpgradeState upgradeState in equipmentCardState.GetCardStateModifiers().GetCardUpgrades())
            {
                string upgradeId = upgradeState.GetCardUpgradeDataId();

                if (!string.IsNullOrEmpty(upgradeId))
                {
                    CardUpgradeData cardUpgradeData = allGameData.FindCardUpgradeData(upgradeId);

                    if (cardUpgradeData == null)
                    {
                        continue;
                    }

                    upgradeDataInEquipment.Add(cardUpgradeData);
                }
            }

            IEnumerable<TooltipContent> upgradesToCreateTooltipsFor = CardTooltipHelper.GenerateTooltipContentForInternalUpgrades(upgradeDataInEquipment);

            foreach (TooltipContent cardUpgradeTooltipContent in upgradesToCreateTooltipsFor)
            {
                tooltipProvider.AddTooltip(cardUpgradeTooltipContent);
            }
        }
    }

    public void SetEquipmentCountLabel(int setCurrentlyEquipped, int setEquipmentLimit)
    {
        bool setText = numEquipmentCurrentlyEquipped != setCurrentlyEquipped || equipmentLimit != setEquipmentLimit;

        numEquipmentCurrentlyEquipped = setCurrentlyEquipped;

        equipmentLimit = setEquipmentLimit;

        // The label is hidden when at most one item may be equipped or none is, as with (0, 3) or
        // (2, 1). With (2, 3) it shows "2/3".
        if (equipmentLimit <= 1 || numEquipmentCurrentlyEquipped == 0)
        {
            equipmentCountLabel.gameObject.SetActive(false);
        }
        else
        {
            equipmentCountLabel.gameObject.SetActive(true);

            if (setText)
            {
                equipmentCountLabel.text = string.Format("{0}/{1}", numEquipmentCurrentlyEquipped, equipmentLimit);
            }
        }
    }

    public void SetEquipmentBeingReplaced(CardState equipmentCardState)
    {
        // The container is shown before the icon check, so it appears even when no icon is found.
        equipmentToRemoveContainer.gameObject.SetActive(true);

        CardUpgradeData primaryUpgradeData;

        if (equipmentCardState.TryGetPrimaryUpgradeForEquipment(out primaryUpgradeData) && primaryUpgradeData.GetUpgradeIcon() != null)
        {
            equipmentToRemoveIcon.sprite = primaryUpgradeData.GetUpgradeIcon();
        }
    }

    public void ClearEquipmentBeingReplaced()
    {
        equipmentToRemoveContainer.gameObject.SetActive(false);
    }
}
