/*
 * Shows one soul as a selectable entry in a soul list, with name, icon, a locked overlay and tier
 * markers. Set fills it from a SoulState and a SaveManager, and applies the lock and tier visuals
 * only when the state has soul data. The lock state then lives in the overlay's active flag, which
 * IsLocked reads back. ToggleChosenState marks the entry as picked.
 */
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SoulSelectionItemUI : MonoBehaviour, IDataView<SoulState, SaveManager>, IGameUISubComponent
{
    [SerializeField, AssertNotNull] GameUISelectableButton button;

    [SerializeField, AssertNotNull] TextMeshProUGUI soulNameLabel;
    [SerializeField, AssertNotNull] Image soulIcon;
    [SerializeField, AssertNotNull] GameObject lockedRoot;
    [SerializeField, AssertNotNull] GameObject selectedIndicator;
    [SerializeField, AssertNotNull] GameObject tierUnlocked2;
    [SerializeField, AssertNotNull] GameObject tierUnlocked3;
    [SerializeField, AssertNotNull] ColorSwapper iconColorSwapper;
    [SerializeField, AssertNotNull] ColorSwapper nameColorSwapper;

    public GameUISelectableButton Button => button;
    public SoulState SoulState { get; private set; }
    public SoulData SoulData => SoulState?.GetSoulData();
    /// <summary>
    /// Reflects the last SetupSoulLocked call: true while the locked overlay is active.
    /// </summary>
    public bool IsLocked => lockedRoot.activeSelf;
    public bool Chosen { get; private set; }

    public void Set(SoulState soulState, SaveManager saveManager, int index)
    {
        SoulState = soulState;
        SoulData soulData = soulState.GetSoulData();

        // Update ui visiblity.
        gameObject.SetActive(true);

        // Update name.
        soulNameLabel.SetTextSafe(soulState.GetName());

        // Update icon.
        soulIcon.sprite = soulState.GetIcon();

        // Update locked / tier visibility.
        if (soulData != null)
        {
            SetupSoulLocked(soulData, saveManager);
            SetupTiersUnlocked(soulData.GetTierLevel());
        }
    }

    public void Clear()
    {
        // Hide button.
        gameObject.SetActive(false);
    }

    public void SetActivated(bool activated)
    {
        bool lockedIndicatorState = activated && lockedRoot.activeSelf;
    }

    public void ToggleChosenState(bool chosen)
    {
        Chosen = chosen;

        // Update selected indicator.
        selectedIndicator.SetActive(chosen);

        // Update soul name alpha.
        float labelAlpha = chosen ? 0.5f : 1f;
        // Chosen entries have their name faded to half opacity; unchosen ones return to full.
        soulNameLabel.color = soulNameLabel.color.SetAlpha(labelAlpha);
    }

    void SetupSoulLocked(SoulData soulData, SaveManager saveManager)
    {
        if (soulData != null)
        {
            // Check if the soul is unlocked.
            bool isUnlocked = SoulHelper.HasUnlockedSoul(soulData, saveManager);

            // Update locked indicators.
            lockedRoot.SetActive(!isUnlocked);
            // Swapper index 0 is used for unlocked souls and 1 for locked ones, on both the icon
            // and the name.
            iconColorSwapper.SetColor(isUnlocked ? 0 : 1, 0f);
            nameColorSwapper.SetColor(isUnlocked ? 0 : 1, 0f);
        }
    }

    void SetupTiersUnlocked(int tierLevel)
    {
        // Tier 1 hides both markers, and tiers 2 and 3 each show only their own marker; any other
        // level leaves the markers as they were.
        switch (tierLevel)
        {
            case 1:
                tierUnlocked2.SetActive(false);
                tierUnlocked3.SetActive(false);
                break;

            case 2:
                tierUnlocked2.SetActive(true);
                tierUnlocked3.SetActive(false);
                break;

            case 3:
                tierUnlocked2.SetActive(false);
                tierUnlocked3.SetActive(true);
                break;
        }
    }
}
