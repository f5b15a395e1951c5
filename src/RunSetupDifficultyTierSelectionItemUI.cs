/*
 * A row in the difficulty-tier picker that shows one tier's level, name, description and unlock
 * progress. Set takes an UnlockCriteria, the SaveManager and a zero-based index, and turns the
 * index into a one-based tier number. The active flag of the locked overlay then serves as the
 * stored lock state, read back by IsLocked and SetActivated. The progression objective view is
 * filled in Set but stays hidden until SetActivated shows it for a locked tier.
 */
using DG.Tweening;
using LansaLix;
using UnityEngine;

public sealed class RunSetupDifficultyTierSelectionItemUI : MonoBehaviour, IDataView<UnlockCriteria, SaveManager>
{

    public GameUISelectableButton Button { get { return button; } }

    public int DifficutyTier { get; private set; }
    public bool IsLocked { get { return lockedRoot.activeSelf; } }
    public DifficultyTierUI DifficultyTierUI { get { return difficultyTierUI; } }

    [AssertNotNull]
    [SerializeField]
    GameUISelectableButton button = null;

    [AssertNotNull]
    [SerializeField]
    private DifficultyTierUI difficultyTierUI;

    [AssertNotNull]
    [SerializeField]
    private GameObject lockedRoot;

    [AssertNotNull]
    [SerializeField]
    private ColorSwapper iconColorSwapper;

    [AssertNotNull]
    [SerializeField]
    private GameObject selectedIndicator;

    [AssertNotNull]
    [SerializeField]
    private ProgressionObjectiveUI progressionObjectiveUI;

    [AssertNotNull]
    [SerializeField]
    private TMPro.TextMeshProUGUI difficultyTierNameLabel;
    [AssertNotNull]
    [SerializeField]
    private TMPro.TextMeshProUGUI difficultyTierDescriptionLabel;

    public void Set(UnlockCriteria setUnlockCriteria, SaveManager setSaveManager, int index)
    {
        // Index 0 becomes tier 1. The picker compares this number with its selected tier to place
        // the selection indicator.
        DifficutyTier = (index + 1);

        gameObject.SetActive(true);
        difficultyTierUI.SetLevel(DifficutyTier);
        lockedRoot.SetActive(!setSaveManager.IsUnlockCriteriaMet(setUnlockCriteria, true));

        iconColorSwapper.SetAlternativeColor(lockedRoot.activeSelf, 0, Ease.Unset);

        progressionObjectiveUI.Set(setUnlockCriteria, setSaveManager);
        // The objective is prepared here but hidden, so that only hover or click input through
        // SetActivated reveals it.
        progressionObjectiveUI.gameObject.SetActive(false);
    }
    public void Clear()
    {
        gameObject.SetActive(false);
    }

    public void SetActivated(bool activated)
    {
        // The objective is shown only when the item is both activated and locked, so an unlocked
        // tier never displays it.
        bool newActive = activated && lockedRoot.activeSelf;
        progressionObjectiveUI.gameObject.SetActive(newActive);
    }

    public void SetSelectedIndicator(bool selected)
    {
        selectedIndicator.SetActive(selected);
    }

    public void SetName(string name)
    {
        difficultyTierNameLabel.SetTextSafe(name);
    }
    public void SetDescription(string description)
    {
        difficultyTierDescriptionLabel.SetTextSafe(description);
    }
}
