/*
 * Compendium tile for one relic that shows its small icon and any linked class icon. The owning
 * collection calls Set to bind a relic, then SetLocked with state read from the save. An
 * undiscovered relic gets a dimmed icon and a tooltip hinting at how to unlock it.
 */
using UnityEngine;
using UnityEngine.UI;

public class CompendiumRelicUI : RelicTooltipProvider, IDataView<CollectableRelicData>
{
    [SerializeField] private Image relicIcon;
    [SerializeField] private Image classIcon;
    [SerializeField] private Color lockedIconColor;
    [SerializeField] private GameObject colorOverlay;

    public CollectableRelicData collectableRelicData { get; private set; }

    public override TooltipSide TooltipSide => TooltipSide.HorizontalAuto;
    public override float TooltipSidePivot => 1f;
    protected override TooltipGenerator.OptionalFlags tooltipFlags => TooltipGenerator.OptionalFlags.MainItem | TooltipGenerator.OptionalFlags.Lore;

    /// <summary>
    /// With null data only the stored relic is reset; visibility and icons stay as they were.
    /// </summary>
    public void Set(CollectableRelicData data, int index)
    {
        collectableRelicData = data;
        if (data != null)
        {
            base.Set(data, index);

            gameObject.SetActive(true);
            relicIcon.sprite = data.GetIconSmall();

            if (classIcon)
            {
                // The class icon is shown only when the relic has a linked class and that class
                // has an icon.
                Sprite linkedClassIcon = data.GetLinkedClass()?.GetIcon();
                classIcon.gameObject.SetActive(linkedClassIcon != null);
                classIcon.sprite = linkedClassIcon;
            }
        }
    }

    public override void Clear()
    {
        base.Clear();

        gameObject.SetActive(false);
        collectableRelicData = null;
    }

    private static string UNKNOWN_KEY = "Compendium_UnknownItemMessage";
    private static string CLASS_UNLOCK_KEY = "Compendium_LockedItemMessage_Class";
    private static string CLASS_LEVEL_UNLOCK_KEY = "Compendium_LockedItemMessage_ClassLevel";

    /// <summary>
    /// Only undiscovered changes the look, and locked only picks the hint text. Discovered relics
    /// keep the tooltips set by base.Set.
    /// </summary>
    public void SetLocked(bool locked, bool undiscovered)
    {
        relicIcon.color = undiscovered ? lockedIconColor : Color.white;

        if (colorOverlay)
        {
            colorOverlay.SetActive(undiscovered);
        }

        if (undiscovered)
        {
            Tooltips.Clear();

            string lockedDescription;
            ClassData linkedClass = collectableRelicData?.GetLinkedClass();
            // With no linked class, or an already unlocked relic, the unknown-item text is used.
            // An unlock level of 2 or more names the class and the level (level 3 gives the class
            // title and 3). Any lower level names only the class title.
            if (linkedClass == null || !locked)
            {
                lockedDescription = UNKNOWN_KEY.Localize();
            }
            else if (collectableRelicData.GetUnlockLevel() >= 2)
            {
                lockedDescription = string.Format(CLASS_LEVEL_UNLOCK_KEY.Localize(), linkedClass.GetTitle(), collectableRelicData.GetUnlockLevel());
            }
            else
            {
                lockedDescription = string.Format(CLASS_UNLOCK_KEY.Localize(), linkedClass.GetTitle());
            }
            Tooltips.Add(new TooltipContent("???", lockedDescription, TooltipDesigner.TooltipDesignType.Default));
        }
    }
}
