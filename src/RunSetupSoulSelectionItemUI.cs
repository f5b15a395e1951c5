/*
 * An entry in the run-setup soul list. Set fills the name and icon from a SoulState. When the soul
 * has SoulData, Set also derives the locked state from save data and shows a badge for the soul's
 * tier level. Lock state is held in the locked overlay's active flag, which IsLocked and
 * ToggleChosenState read back, so Set must run before toggling. Both colour swappers use index 0
 * for unlocked and 1 for locked, and the name swapper also uses 2 for chosen.
 */
using DG.Tweening;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class RunSetupSoulSelectionItemUI : MonoBehaviour, IDataView<SoulState, SaveManager>, IGameUISubComponent
{

    public GameUISelectableButton Button { get { return button; } }
    public SoulState SoulState { get; private set; }
    /// <summary>
    /// This is null when no SoulState has been set.
    /// </summary>
    public SoulData SoulData { get { return SoulState?.GetSoulData(); } }
    public bool IsLocked { get { return lockedRoot.activeSelf; } }
    public bool Chosen { get; private set; }

    [AssertNotNull]
    [SerializeField]
    GameUISelectableButton button = null;

    [AssertNotNull]
    [SerializeField]
    private TextMeshProUGUI soulNameLabel;
    
    [AssertNotNull]
    [SerializeField]
    private Image soulIcon;

    [AssertNotNull]
    [SerializeField]
    private GameObject lockedRoot;

    [AssertNotNull]
    [SerializeField]
    private GameObject selectedIndicator;

    [AssertNotNull]
    [SerializeField]
    private GameObject tierUnlocked2;

    [AssertNotNull]
    [SerializeField]
    private GameObject tierUnlocked3;

    [AssertNotNull]
    [SerializeField]
    private ColorSwapper iconColorSwapper;
    [AssertNotNull]
    [SerializeField]
    private ColorSwapper nameColorSwapper;

    public void Set(SoulState soulState, SaveManager saveManager, int index)
    {
        SoulState = soulState;
        SoulData soulData = soulState.GetSoulData();

        gameObject.SetActive(true);
        soulNameLabel.SetTextSafe(soulState.GetName());
        soulIcon.sprite = soulState.GetIcon();

        // Without SoulData, the lock overlay, the colours and the tier badges are left as they
        // were.
        if (soulData != null)
        {
            SetupSoulLocked(soulData, saveManager);
            SetupTiersUnlocked(soulData.GetTierLevel());
        }

    }

    public void Clear()
    {
        gameObject.SetActive(false);
    }

    public void ToggleChosenState(bool chosen)
    {
        Chosen = chosen;

        selectedIndicator.SetActive(chosen);

        // Chosen overrides locked for the name colour; an unchosen locked soul falls back to the
        // Locked colour rather than Default.
        // The swapper's colours by index: 0 default, 1 locked, 2 highlight.
        int colorTarget = chosen ? 2 : IsLocked ? 1 : 0;

        nameColorSwapper.SetColor(colorTarget, 0f);
    }

    private void SetupSoulLocked(SoulData soulData, SaveManager saveManager)
    {
        if (soulData != null)
        {
            bool unlocked = SoulHelper.HasUnlockedSoul(soulData, saveManager);
            lockedRoot.SetActive(!unlocked);
            
            // Icon and name share this colour. ToggleChosenState can later replace the name colour
            // on its own.
            int colorTarget = unlocked ? 0 : 1;
            iconColorSwapper.SetColor(colorTarget, 0f);
            nameColorSwapper.SetColor(colorTarget, 0f);
        }
    }

    private void SetupTiersUnlocked(int tierLevel)
    {
        // Tier 1 hides both badges, tier 2 shows only the tier-2 badge, and tier 3 shows only the
        // tier-3 badge. Any other value leaves both badges unchanged.
        switch (tierLevel)
        {
            default:
                break;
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
