/*
 * A ScriptableObject asset that gathers references to particular card and upgrade assets so code
 * can reach them through one object. Every reference is a private serialized field set in the
 * Unity inspector and read through a matching getter; nothing in the class writes them. A getter
 * returns null for any field left unassigned in the asset.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// CreateAssetMenu adds a Create menu entry at Hades/RunStatsData that makes a new asset named
/// RunStatsData by default; order places it among the other entries in that menu.
/// </summary>
[CreateAssetMenu(fileName = "RunStatsData", menuName = "Hades/RunStatsData", order = 2523)]
public sealed class RunStatsData : ScriptableObject
{
    /// <summary>
    /// Private with SerializeField so the reference is set in the inspector yet cannot be
    /// reassigned from other code.
    /// </summary>
    [SerializeField]
    private CardData bloodthirstyBladeEquipment;

    [SerializeField]
    private CardData lunaCyclestaffEquipment;

    [SerializeField]
    private CardData boneDogCard;

    [SerializeField]
    private CardData bountyStalkerCard;

    [SerializeField]
    private CardData overgorgerCard;

    [SerializeField]
    private CardData pincushionCard;
    
    [SerializeField]
    private CardData reformingOozeCard;

    [SerializeField] 
    private CardData steelsingerCard;
    
    [SerializeField]
    private CardData fanningTheFlameCard;
    
    [SerializeField]
    private CardData subsumingBladeCard;
    
    [SerializeField]
    private CardData felChampionCard;

    [SerializeField]
    private CardData talosChampionCard;

    [SerializeField] private CardData baronGraelChampionCard;
    
    /// <summary>
    /// Unity matches serialized values by field name, so renaming this or any other field here
    /// drops the asset already assigned unless FormerlySerializedAs maps the old name.
    /// </summary>
    [SerializeField]
    private CardData arduhnChamionCard;
    
    [SerializeField]
    private CardData littleFadeChampionCard;

    [SerializeField]
    private CardData fenixChampionCard;

    [SerializeField]
    private CardData boleteChampionCard;

    [SerializeField]
    private CardUpgradeData advancedGrowthUpgrade;

    [SerializeField]
    private CardUpgradeData bloodApexUpgrade;
    
    [SerializeField]
    private CardUpgradeData martyrsSignetUpgrade;

    /// <summary>
    /// These lists may hold zero entries in the asset; the getters hand them out as they are, so
    /// callers must handle an empty list.
    /// </summary>
    [SerializeField]
    private List<CardUpgradeData> talosEquipmentPermanentUpgrades;

    [SerializeField]
    private List<CardUpgradeData> littleFadeAttackPermanentUpgrades;

    [SerializeField]
    private List<CardUpgradeData> fenixAttackPermanentUpgrades;

    [SerializeField]
    private List<CardUpgradeData> boleteAttackHealthPermanentUpgrades;

    public CardData GetBloodThirstyBladeEquipment()
    {
        return bloodthirstyBladeEquipment;
    }

    public CardData GetLunaCyclestaffEquipment()
    {
        return lunaCyclestaffEquipment;
    }

    public CardData GetBoneDogCard()
    {
        return boneDogCard;
    }

    public CardData GetBountyStalkerCard()
    {
        return bountyStalkerCard;
    }

    public CardData GetOvergorgerCard()
    {
        return overgorgerCard;
    }

    public CardData GetPincushionCard()
    {
        return pincushionCard;
    }

    public CardData GetReformingOozeCard()
    {
        return reformingOozeCard;
    }

    public CardData GetSteelsingerCard()
    {
        return steelsingerCard;
    }

    public CardData GetFanningTheFlameCard()
    {
        return fanningTheFlameCard;
    }

    public CardData GetSubsumingBladeCard()
    {
        return subsumingBladeCard;
    }

    public CardData GetFelChampionCard()
    {
        return felChampionCard;
    }

    public CardData GetTalosChampionCard()
    {
        return talosChampionCard;
    }

    public CardData GetBaronGraelChampionCard()
    {
        return baronGraelChampionCard;
    }

    public CardData GetArduhnChampionCard()
    {
        return arduhnChamionCard;
    }

    public CardData GetLittleFadeChampionCard()
    {
        return littleFadeChampionCard;
    }

    public CardData GetFenixChampionCard()
    {
        return fenixChampionCard;
    }

    public CardData GetBoleteChampionCard()
    {
        return boleteChampionCard;
    }

    public CardUpgradeData GetAdvancedGrowthUpgrade()
    {
        return advancedGrowthUpgrade;
    }

    public CardUpgradeData GetBloodApexUpgrade()
    {
        return bloodApexUpgrade;
    }
    
    public CardUpgradeData GetMartyrsSignetUpgrade()
    {
        return martyrsSignetUpgrade;
    }

    /// <summary>
    /// Returns the asset's own List, so a caller that changes it changes the list every user of
    /// this asset sees.
    /// </summary>
    public List<CardUpgradeData> GetTalosEquipmentPermanentUpgrades()
    {
        return talosEquipmentPermanentUpgrades;
    }

    public List<CardUpgradeData> GetLittleFadeAttackPermanentUpgrades()
    {
        return littleFadeAttackPermanentUpgrades;
    }

    public List<CardUpgradeData> GetFenixAttackPermanentUpgrades()
    {
        return fenixAttackPermanentUpgrades;
    }

    public List<CardUpgradeData> GetBoleteAttackHealthPermanentUpgrades()
    {
        return boleteAttackHealthPermanentUpgrades;
    }
}
