/*
 * Fills one reward tile from a GameData entry that is a character, train or room, showing its
 * localized name, its sprite and a locked overlay when the save says its unlock criteria are not
 * met. The owning list calls Set once per entry. Pointer enter and exit on the tile's selectable
 * then toggle the objective panel through SetActivated, and pointer enter also raises
 * ItemHighlightedSignal so the owner can deactivate the other tiles.
 */
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class ChallengeRewardsItemUI : MonoBehaviour, IDataView<GameData, SaveManager>
{
	public MasteryFrameType FrameType
	{
		get;
		private set;
	}

	public GameUISelectableWithNavigation RewardSelectable => rewardSelectable;

	public UnlockCriteria UnlockCriteria => unlockCriteria;

	public Signal<ChallengeRewardsItemUI> ItemHighlightedSignal { get; } = new Signal<ChallengeRewardsItemUI>();

	[SerializeField]
	[AssertNotNull]
	private GameUISelectableWithNavigation rewardSelectable;

	[SerializeField]
	[AssertNotNull]
	private GameObject lockedRoot;

	[SerializeField]
	[AssertNotNull]
	private Image icon;

	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI textLabel;

	[SerializeField]
	[AssertNotNull]
	private ProgressionObjectiveUI progressionObjectiveUI;

	[SerializeField]
	[AssertNotNull]
	private TransformResizer transformResizer;

	private UnlockCriteria unlockCriteria;

	/// <summary>
	/// The index argument is not read here; what is shown depends only on the runtime type of
	/// gameData.
	/// </summary>
	public void Set(GameData gameData, SaveManager saveManager, int index)
	{
		gameObject.SetActive(true);
		string text = string.Empty;
		Sprite sprite = null;
		if (gameData is CharacterData characterData)
		{
			text = characterData.GetNameKey();
			sprite = characterData.GetPyreHeartData().GetHudSprite();
			unlockCriteria = characterData.GetPyreHeartData().GetUnlockData();
		}
		else if (gameData is TrainData trainData)
		{
			text = trainData.GetNameKey();
			sprite = trainData.GetTrainSprite();
			unlockCriteria = trainData.GetUnlockCriteria();
		}
		else if (gameData is RoomData roomData)
		{
			text = roomData.GetNameKey();
			sprite = roomData.GetRoomSprite();
			unlockCriteria = roomData.GetUnlockCriteria();
			// Only room entries apply the resizer's dimension set 1; character and train tiles
			// leave the resizer as it is.
			transformResizer.ApplyDimensions(1);
		}
		TextMeshProHelper.SetLocKey(textLabel, text);
		icon.sprite = sprite;
		// The tile counts as locked only when criteria exist and the save does not meet them. With
		// null criteria it shows unlocked, and the objective panel is not refreshed.
		bool flag = false;
		if (unlockCriteria != null)
		{
			flag = !saveManager.IsUnlockCriteriaMet(unlockCriteria);
			progressionObjectiveUI.Set(unlockCriteria, saveManager);
		}
		lockedRoot.SetActive(flag);
		// The objective panel starts hidden whatever the lock state; SetActivated reveals it on
		// highlight.
		progressionObjectiveUI.gameObject.SetActive(false);
	}

	public void Clear()
	{
		gameObject.SetActive(false);
		FrameType = MasteryFrameType.None;
	}

	public void SetActivated(bool activated)
	{
		// The objective panel only ever appears for a locked tile, so highlighting an unlocked
		// reward shows nothing extra.
		bool value = activated && lockedRoot.activeSelf;
		progressionObjectiveUI.gameObject.SetActive(value);
	}

	public bool ApplyScreenInput(IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		// Only pointer enter and exit on this tile's own selectable are consumed. Anything else
		// returns false so the caller can offer the input to the next item.
		if (triggeredUI != null && triggeredUI.IsGameUIComponent(rewardSelectable))
		{
			switch (triggeredMappingID)
			{
			case InputManager.Controls.PointerEnter:
				ItemHighlightedSignal.Dispatch(this);
				SetActivated(activated: true);
				SoundManager.PlaySfxSignal.Dispatch("UI_HighlightVeryLight");
				return true;
			case InputManager.Controls.PointerExit:
				SetActivated(activated: false);
				return true;
			}
		}
		return false;
	}
}
