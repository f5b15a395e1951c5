using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

/// <summary>
/// UI and Visualization wiring for the UnitAbilityHand.
/// For Hades, in combat, the UnitAbilityHand contains a single CardUI.
/// The CardUI is either hidden, or "Revealed"
/// </summary>
public class UnitAbilityHandUI : MonoBehaviour, IProvider, IClient, IRoomSelectionNotifications, IHandUI
{
	/// <summary>
	/// The card pivot root that will hold, the card transforms.
	/// </summary>
	[SerializeField]
	Transform cardsRoot;

	[SerializeField]
	[IgnoreForUnitTest]
	UnitAbilitySelectionBehaviour selectionBehaviour;

	[SerializeField] AllGameData _allGameData;
	/// <summary>
	/// Start fills this list with exactly one entry, cardUI; the selection behaviour reads index 0
	/// directly.
	/// </summary>
	protected List<UnitAbilityCardUI> cardUIs = new List<UnitAbilityCardUI>();

	[Header("Selected Card")]
	[SerializeField]
	UnitAbilityCardUI focusedCardUI;

	UnityEngine.Vector3 focusedCardInitialPosition;

	[SerializeField]
	Transform outOfHandBarrier;

	ScreenManager screenManager;
	CardManager cardManager;
	CombatManager combatManager;
	MonsterManager monsterManager;
	HeroManager heroManager;
	RelicManager relicManager;
	SaveManager saveManager;
	SoundManager soundManager;
	RoomManager roomManager;
	PlayerManager playerManager;
	AssetLoadingManager assetLoadingManager;
	GameVFXManager gameVFXManager;
	CardStatistics cardStatistics;
	GameScreen gamescreen;

	#region MonoBehaviours

	public float CardUIScale => 1f;

	/// <summary>
	/// Read from the transform on every access, so it follows the barrier if the barrier moves.
	/// </summary>
	public Vector3 OutOfHandBarrier => outOfHandBarrier.position;

	[SerializeField]
	UnitAbilityCardUI cardUI;

	/// <summary>
	/// Start registers the provider first, so the managers arrive through NewProviderAvailable and
	/// may still be null while the rest of Start runs.
	/// </summary>
	void Start()
	{
		DepInjector.AddProvider(this);

		// keep a copy of the original position of the card we use to display spawn abilities
		focusedCardInitialPosition = focusedCardUI.transform.localPosition;
		// The canvas width becomes the local x, which parks both cards off to the side; the real
		// position is set later per character from its notification position.
		float sizeXCanvas = GetComponentInParent<Canvas>().GetComponent<RectTransform>().rect.width;
		focusedCardUI.transform.localPosition = new Vector3(sizeXCanvas, focusedCardInitialPosition.y, focusedCardInitialPosition.z);
		focusedCardUI.SetUIState(CardUI.CardUIState.Hand);
		focusedCardUI.EnableInteractivity(true);
		
		// cardUI reuses the focused card's initial y and z so that both cards start in the same
		// place.
		cardUI.transform.localPosition = new Vector3(sizeXCanvas, focusedCardInitialPosition.y, focusedCardInitialPosition.z);
		cardUI.SetUIState(CardUI.CardUIState.Hand);
		cardUI.SetCardVisibleAndInteractable(true);

		// Clearing first keeps exactly one entry even if Start were to run again.
		cardUIs.Clear();
		cardUIs.Add(cardUI);
	}

	void OnDestroy()
	{
		DepInjector.Remove(this);

		combatManager?.combatPhaseSignal.RemoveListener(HandleCombatPhaseSignal);
		combatManager?.combatFinishedSignal.RemoveListener(HandleCombatFinishedSignal);
		//listener must be removed in all cases -except case when combatManager.combatFinished is triggered in combat- in order to avoid an exception if the player char has a unit ability, they went to some dungeon, came back, talk to NPC, the ability card is displayed in the top bar after the dialog, in combat the ability cost appears, combatManager.characterAbilityChangedSignal is triggered again but HandleUnitAbilityChangedSignal would try to execute the logic for the previous instanceID causing the exception GetCardUIsCount
		combatManager?.characterAbilityChangedSignal.RemoveListener(HandleUnitAbilityChangedSignal);
		// The null-conditionals cover providers that were never mapped or were already unmapped.
		screenManager?.screenChangedSignal.RemoveListener(HandleScreenChangedSignal);
	}

	public void NewProviderAvailable(IProvider newProvider)
	{
		DepInjector.MapProvider(newProvider, ref cardManager);
		DepInjector.MapProvider(newProvider, ref monsterManager);
		DepInjector.MapProvider(newProvider, ref heroManager);
		DepInjector.MapProvider(newProvider, ref relicManager);
		DepInjector.MapProvider(newProvider, ref soundManager);
		DepInjector.MapProvider(newProvider, ref roomManager);
		DepInjector.MapProvider(newProvider, ref selectionBehaviour);
		DepInjector.MapProvider(newProvider, ref playerManager);
		DepInjector.MapProvider(newProvider, ref cardStatistics);
		DepInjector.MapProvider(newProvider, ref assetLoadingManager);
		DepInjector.MapProvider(newProvider, ref gameVFXManager);
		DepInjector.MapProvider(newProvider, ref gamescreen);
		DepInjector.MapProvider(newProvider, ref saveManager);

		// Listeners are added only when the combat manager actually gets mapped by this call,
		// which avoids double subscription.
		if (DepInjector.MapProvider(newProvider, ref combatManager))
		{
			combatManager.combatPhaseSignal.AddListener(HandleCombatPhaseSignal);
			combatManager.combatFinishedSignal.AddListener(HandleCombatFinishedSignal);
			combatManager.characterAbilityChangedSignal.AddListener(HandleUnitAbilityChangedSignal);
		}

		if (DepInjector.MapProvider(newProvider, ref screenManager))
		{
			screenManager.screenChangedSignal.AddListener(HandleScreenChangedSignal);
		}

	}

	public void NewProviderFullyInstalled(IProvider provider) { }

	public void ProviderRemoved(IProvider removeProvider)
	{
		// screenManager is also unmapped below with a callback; by then this first call has
		// already cleared it.
		DepInjector.UnmapProvider(removeProvider, ref screenManager);
		DepInjector.UnmapProvider(removeProvider, ref monsterManager);
		DepInjector.UnmapProvider(removeProvider, ref heroManager);
		DepInjector.UnmapProvider(removeProvider, ref relicManager);
		DepInjector.UnmapProvider(removeProvider, ref soundManager);
		DepInjector.UnmapProvider(removeProvider, ref roomManager);
		DepInjector.UnmapProvider(removeProvider, ref playerManager);
		DepInjector.UnmapProvider(removeProvider, ref cardStatistics);
		DepInjector.UnmapProvider(removeProvider, ref assetLoadingManager);
		DepInjector.UnmapProvider(removeProvider, ref gameVFXManager);
		DepInjector.UnmapProvider(removeProvider, ref cardManager);
		DepInjector.UnmapProvider(removeProvider, ref gamescreen);
		DepInjector.UnmapProvider(removeProvider, ref saveManager);

		// The phase, finished and ability-changed signals are unsubscribed here; OnDestroy also
		// removes them if the combat manager is still mapped.
		DepInjector.UnmapProvider( removeProvider, ref combatManager, 
			(combatManager) =>
		{
			combatManager.combatPhaseSignal.RemoveListener(HandleCombatPhaseSignal);
			combatManager.combatFinishedSignal.RemoveListener(HandleCombatFinishedSignal);
			combatManager.characterAbilityChangedSignal.RemoveListener(HandleUnitAbilityChangedSignal);
		});

		DepInjector.UnmapProvider(removeProvider, ref screenManager, 
			(screenManager) =>
		{
			screenManager.screenChangedSignal.RemoveListener(HandleScreenChangedSignal);
		});
	}

	public MonoBehaviour GetMonoBehaviour()
	{
		return this;
	}

	#endregion MonoBehaviours

	#region HandUI Methods

	public void RepositionCards(int previouslyHiddenIndex = -1, bool updateText = true)
	{ }

	/// <summary>
	/// Cards from this hand are never selectable through the normal hand path; selection goes
	/// through UnitAbilitySelectionBehaviour.
	/// </summary>
	public bool CanSelectCardFromHand(ICardUI selectedCard)
	{
		return false;
	}

	public void SelectCardFromHand(ICardUI selectedCard)
	{ }

	public void DeselectCardFromHand()
	{ }

	public bool IsCardHandSelected(int cardIndex)
	{
		return false;
	}

	public void UpdateAllCardUIs()
	{ }

	#endregion HandUI Methods

	public UnitAbilitySelectionBehaviour GetSelectionBehaviour()
	{
		return selectionBehaviour;
	}

	public List<UnitAbilityCardUI> GetCardUIList()
	{
		return cardUIs;
	}

	public int GetCardUIsCount()
    {
		return cardUIs.Count;
    }

	public ICardUI GetCardUI(int cardIndex)
	{
		// Throws on an out-of-range index; use GetCardUIOrDefault when the index may be invalid.
		return cardUIs[cardIndex];
	}

	public ICardUI GetCardUIOrDefault(int cardIndex)
    {
		if (!cardUIs.HasIndex(cardIndex))
        {
			return null;
        }

		return cardUIs[cardIndex];
    }

	public IEnumerable<ICardUI> GetCardsUIs()
	{
		return cardUIs;
	}

	/// <summary>
	/// Compares by reference and returns -1 when the card is not in the list.
	/// </summary>
	public int IndexOfCardUIs(ICardUI cardUI)
	{
		for (int i = 0; i < cardUIs.Count; i++)
		{
			if (cardUIs[i] == cardUI)
			{
				return i;
			}
		}
		return -1;
	}

	void HandleCombatPhaseSignal(CombatManager.Phase newPhase)
	{
		selectionBehaviour.HandleCombatPhaseSignal(newPhase);
	}

	void HandleScreenChangedSignal()
	{
		// The focus is dropped only when the screen becomes non-interactable while a card is
		// focused or selected.
		if (gamescreen != null && !gamescreen.IsInteractable() && selectionBehaviour != null && selectionBehaviour.IsCardFocusedOrSelected())
		{
			selectionBehaviour?.UnFocusCard(false);
		}
	}

	void HandleCombatFinishedSignal()
	{
		// Deselect ability if in the act of playing it
		selectionBehaviour.UnFocusCard(false);
	}

	void HandleUnitAbilityChangedSignal(CharacterState characterStateAbilityChanged)
	{
		selectionBehaviour.OnUnitAbilityChanged(characterStateAbilityChanged);
	}

	/// <summary>
	/// Signal received when the selected room changes.
	/// </summary>
	public void RoomSelectionChanged(int prevSelection, int newSelection, RoomState.SelectionMode mode)
	{
		selectionBehaviour.OnRoomChanged(prevSelection, newSelection);
	}

	public void ShowFocusedCardUI(int index, bool snapFocus = true)
	{
	}

	public void GetUnshiftedFocusedCardPosition(out Vector3 cardPosition, out Vector3 splineOriginPosition)
    {
		// No shift is applied here, so the focused card's world position is returned as it stands.
		cardPosition = focusedCardUI.transform.position;
		splineOriginPosition = focusedCardUI.GetTargetingSplineOriginPosition();
	}

    /// <summary>
    /// This method is called very often, in the case of the UnitAbilityHand, it's doing nothing.
    /// </summary>
    /// <param name="cardUI"></param>
    /// <param name="cardState"></param>
    /// <param name="updateText"></param>
    /// <param name="updateHighlight"></param>
    public void UpdateCardUI( ICardUI cardUI, CardState cardState, bool updateText = true, bool updateHighlight = true )
	{
	}

	public void HideFocusedCardTooltips()
	{
	}

	public void HideFocusedCardUI(bool previouslySelected = false)
	{
	}

	public UnitAbilityCardUI GetFocusedCardUI()
	{
		return focusedCardUI;
	}

	public ICardUI GetFocusedICardUI()
    {
		return focusedCardUI;
    }

	public void KillFocusedSequence()
	{
	}

	public void ShowSelectedCardFX(ICardUI cardUI, bool hasExhaust = false)
	{
	}

	public void HideSelectedCardFX()
	{
	}

	public void SetFocusedCardEdgeFx(CardUI.EdgeHighlight highlight)
	{
	}
}
