/*
 * Renders one option in the pyre heart picker: the random choice, a locked heart, or an unlocked
 * heart with its attack and starting health. Set fills the widgets from a PyreHeartOptionData and
 * shows the item, and Clear hides it and drops the data. The owning layout then calls SetActivated
 * and SetSelectedIndicator as focus and the chosen heart change. Lock state is kept only in
 * whether lockedRoot is active, so IsLocked reflects what the last Set call displayed.
 */
using I2.Loc;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class RunSetupPyreHeartSelectionItemUI : MonoBehaviour, IDataView<RunSetupPyreHeartSelectionLayoutUI.PyreHeartOptionData, SaveManager>
{
	public GameUISelectableButton Button
	{
		get
		{
			return this.button;
		}
	}

	public RunSetupPyreHeartSelectionLayoutUI.PyreHeartOptionData PyreHeartOptionData { get; private set; }

	public bool IsLocked
	{
		get
		{
			// Reads the display rather than PyreHeartOptionData.isLocked; Set turns lockedRoot off
			// for the random option and for unlocked hearts, so both count as unlocked when clicks
			// are checked.
			return this.lockedRoot.activeSelf;
		}
	}

	public void Set(RunSetupPyreHeartSelectionLayoutUI.PyreHeartOptionData setPyreHeartOptionData, SaveManager saveManager, int index)
	{
		this.PyreHeartOptionData = setPyreHeartOptionData;
		base.gameObject.SetActive(true);
		string text = string.Empty;
		if (setPyreHeartOptionData.IsRandom)
		{
			text = this.randomTitleKey;
			this.pyreHeartNameLabel.color = this.unlockedColor;
			this.lockedRoot.SetActive(false);
			this.pyreIcon.gameObject.SetActive(false);
			this.randomIcon.gameObject.SetActive(true);
			this.abilityUI.gameObject.SetActive(false);
			this.healthUIGameObject.SetActive(false);
		}
		else
		{
			CharacterData pyreCharacterData = setPyreHeartOptionData.pyreCharacterData;
			if (pyreCharacterData != null)
			{
				text = pyreCharacterData.GetNameKey();
				PyreHeartData pyreHeartData = pyreCharacterData.GetPyreHeartData();
				// When a character has no pyre heart data, only the name is set, and icons,
				// colours and lock widgets keep whatever an earlier Set left.
				if (pyreHeartData != null)
				{
					this.pyreIcon.gameObject.SetActive(true);
					this.randomIcon.gameObject.SetActive(false);
					this.pyreIcon.sprite = pyreHeartData.GetHudSprite();
					if (setPyreHeartOptionData.isLocked)
					{
						// Locked hearts show the sprite as a black silhouette and the name at
						// about one third opacity, and hide the attack and health values.
						this.pyreIcon.color = this.lockedIconColor;
						this.pyreHeartNameLabel.color = this.lockedTextColor;
						this.lockedRoot.SetActive(true);
						this.abilityUI.gameObject.SetActive(false);
						this.healthUIGameObject.SetActive(false);
					}
					else
					{
						this.pyreIcon.color = this.unlockedColor;
						this.pyreHeartNameLabel.color = this.unlockedColor;
						this.lockedRoot.SetActive(false);
						Color color = this.abilityUI.GetColor(PrimaryAbilityDisplay.AttackColor.Normal);
						string attackText = pyreHeartData.GetAttack().ToString();
						this.abilityUI.Set(pyreCharacterData, attackText, color);
						string healthText = pyreHeartData.GetStartingHP().ToString();
						TextMeshProHelper.SetTextSafe(this.healthUILabel, healthText, true);
						this.abilityUI.gameObject.SetActive(true);
						this.healthUIGameObject.SetActive(true);
					}
					// Unlock criteria are loaded for locked and unlocked hearts alike; the
					// objective panel itself is hidden below and only shown by SetActivated.
					UnlockCriteria unlockData = pyreHeartData.GetUnlockData();
					if (unlockData != null)
					{
						this.progressionObjectiveUI.Set(unlockData, saveManager);
					}
				}
			}
		}
		TextMeshProHelper.SetLocKey(this.pyreHeartNameLabel, text);
		// Hidden after each Set so a rebuilt list shows no objectives until the layout activates
		// an item.
		this.progressionObjectiveUI.gameObject.SetActive(false);
	}

	public void Clear()
	{
		base.gameObject.SetActive(false);
		this.PyreHeartOptionData = null;
	}

	public void SetActivated(bool activated)
	{
		// The unlock objective appears only on the focused item and only while it is locked; an
		// unlocked focused heart, or any unfocused heart, keeps it hidden.
		bool active = activated && this.lockedRoot.activeSelf;
		this.progressionObjectiveUI.gameObject.SetActive(active);
	}

	public void SetSelectedIndicator(bool selected)
	{
		this.selectedIndicator.SetActive(selected);
	}

	[SerializeField]
	[AssertNotNull]
	private GameUISelectableButton button;

	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI pyreHeartNameLabel;

	[SerializeField]
	[AssertNotNull]
	private Image pyreIcon;

	[SerializeField]
	[AssertNotNull]
	private Image randomIcon;

	[SerializeField]
	[AssertNotNull]
	private PrimaryAbilityDisplay abilityUI;

	[SerializeField]
	[AssertNotNull]
	private GameObject healthUIGameObject;

	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI healthUILabel;

	[SerializeField]
	[AssertNotNull]
	private GameObject lockedRoot;

	[SerializeField]
	[AssertNotNull]
	private GameObject selectedIndicator;

	[SerializeField]
	[AssertNotNull]
	private ProgressionObjectiveUI progressionObjectiveUI;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string randomTitleKey;

	private readonly Color unlockedColor = Color.white;

	private readonly Color lockedIconColor = Color.black;

	/// <summary>
	/// White at alpha 0.333, used to dim the name of a locked heart.
	/// </summary>
	private readonly Color lockedTextColor = new Color(1f, 1f, 1f, 0.333f);
}
