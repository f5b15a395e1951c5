/*
 * Presents one selectable card choice, filled either from a card state or from card data. A card
 * state is drawn on the card view at once. Card data is only stored until SetupCardUIWithHelpers
 * builds a state from it with the save manager, applies relic modifiers and draws it with mastery.
 * Clear hides the object and drops both references, and a null argument to either Set does the
 * same.
 */
using UnityEngine;

public class CardChoiceItem : MonoBehaviour, IDataView<CardData>, IDataViewBase, IDataView<CardState> {
	[SerializeField] protected CardUI _cardUI;
	public CardUI cardUI => _cardUI;
	public bool interactable {
		get => cardUI.IsCardInteractable();
		set => cardUI.EnableInteractivity(value);
	}
	public CardState cardState { get; private set; }
	public CardData cardData { get; private set; }
	public LansaLix.IGameUIComponent SelectableUI => cardUI.SelectableUI;

	public virtual void Clear() {
		gameObject.SetActive(false);
		cardData = null;
		cardState = null;
	}

	public void Set(CardState data, int index = 0) {
		if (data == null) {
			Clear();
			return;
		}
		gameObject.SetActive(true);
		interactable = true;
		cardState = data;
		cardUI.ApplyStateToUI(new CardUI.StateParams {
			cardState = cardState,
			uiState = CardUI.CardUIState.Screen
		});
	}

	public void Set(CardData data, int index) {
		if (data == null) {
			Clear();
			return;
		}
		gameObject.SetActive(true);
		interactable = true;
		cardData = data;
		// Clearing the state makes the next SetupCardUIWithHelpers build a fresh state from this
		// data instead of reusing one left by an earlier Set.
		cardState = null;
	}

	public void SetupCardUIWithHelpers(CardStatistics cardStats,
									   MonsterManager monsterManager,
									   HeroManager heroManager,
									   RelicManager relicManager,
									   SaveManager saveManager,
									   bool enable) {
		if (cardState == null)
			cardState = new CardState(cardData, saveManager);

		if (cardState != null) {
			// An enabled choice shows as a screen card, a disabled one as ineligible.
			cardUI.SetUIState(enable
					? CardUI.CardUIState.Screen
					: CardUI.CardUIState.Ineligible);
			// Relic modifiers go on the state before it is drawn, so the values shown already
			// include them.
			relicManager.ApplyCardStateModifiers(cardState);
			cardUI.ApplyStateToUI(cardState, cardStats, monsterManager, heroManager,
								  relicManager, saveManager,
								  saveManager.GetMastery(cardState));
			cardUI.gameObject.SetActive(true);
		}
	}

	public bool WasCardTriggered(LansaLix.IGameUIComponent triggeredUI) {
		// Matches the triggered component against the card view's selectable, and a null trigger
		// never counts as this card.
		return triggeredUI != null && triggeredUI.IsGameUIComponent(cardUI.SelectableUI);
	}

	public void CreateFloatingReward(FloatingRewardManager floatingRewardManager,
									 System.Action callback = null) {
		floatingRewardManager.CreateFloatingRewardFromObject(
			new FloatingRewardUI.Data { type = RewardType.Card }, cardUI.gameObject,
			callback);
	}
}
