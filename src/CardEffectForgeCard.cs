/*
 * Applies a configured card upgrade ("forge") to target cards, topping up the hand first when the
 * chosen target mode needs it. Setup copies the effect parameters into fields, and TestEffect,
 * ApplyEffect and GetNumCardTargets rely on those fields having been filled. ApplyEffect decides
 * from the target mode and the current hand and deck whether to draw a random valid deck card or
 * add the configured card to hand. It waits for those card animations to settle before running
 * CardForgeHelper.HandleForge with the stored count, filter and lifetime.
 */
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;
using LansaLix;
using UnityEngine;

[SearchWindowPath("Cards")]
public sealed class CardEffectForgeCard : CardEffectBase, ICardEffectForge, ICardEffect, ICardTargetingCardEffect, ICardEffectStatuslessTooltip
{
	public override bool CanPlayAfterBossDead
	{
		get
		{
			return false;
		}
	}

	public override bool CanApplyInPreviewMode
	{
		get
		{
			return false;
		}
	}

	/// <summary>
	/// No code in this class assigns the backing field, so this always reports InvalidTarget.
	/// </summary>
	public override CommonSelectionBehavior.SelectionError FailedEffectErrorMessageKey
	{
		get
		{
			return this.failedEffectErrorMessage;
		}
	}

	/// <summary>
	/// Six parameters are exposed: ParamInt is the forge count, the two AdditionalParamInt slots
	/// hold the target mode and the upgrade lifetime, and ParamCardData is the fallback card to
	/// add.
	/// </summary>
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt),
				new PropDescription("Forge Count", "Number of times to apply the Forge Upgrade", null, false)
			},
			{
				CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardUpgradeData),
				new PropDescription("Forge Upgrade", "", null, false)
			},
			{
				CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardFilter),
				new PropDescription("Optional Card Filter", "Used to filter out Forge card targets.\n\nFilters on the Forge upgrade itself will also be checked.", null, false)
			},
			{
				CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.AdditionalParamInt),
				new PropDescription("Forge Target Mode", "How valid Hand/Deck Pile cards should be targeted", typeof(ForgeTargetMode), false)
			},
			{
				CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.AdditionalParamInt1),
				new PropDescription("Upgrade Lifetime", "", typeof(CardUpgradeLifetime), false)
			},
			{
				CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardData),
				new PropDescription("Optional Card to Add", "Add the specified card to hand when no other cards are available.", null, false)
			}
		};
	}

	/// <summary>
	/// Must run before the other members, which read only these cached fields. The two enums are
	/// cast straight from their raw ints.
	/// </summary>
	public override void Setup(CardEffectState cardEffectState)
	{
		this.forgeCount = cardEffectState.GetParamInt();
		this.forgeUpgradeData = cardEffectState.GetParamCardUpgradeData();
		this.forgeUpgradeFilter = cardEffectState.GetParamCardFilter();
		this.forgeAddCardData = cardEffectState.GetParamCardData();
		this.forgeUpgradeLifetime = (CardUpgradeLifetime)cardEffectState.GetAdditionalParamInt1();
		this.forgeTargetMode = (ForgeTargetMode)cardEffectState.GetAdditionalParamInt();
	}

	public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
	{
		// The effect is playable when some card can take the upgrade, or when a fallback card is
		// configured that can be added instead.
		return CardForgeHelper.HasValidTargetCards(this.forgeTargetMode, this.forgeUpgradeData, this.forgeUpgradeFilter, coreGameManagers) || this.forgeAddCardData != null;
	}

	public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
	{
		// Without an upgrade asset nothing is drawn or added, even when a fallback card exists.
		if (this.forgeUpgradeData == null)
		{
			yield break;
		}
		CardState cardStatePlayed = cardEffectState.GetParentCardState();
		bool drawExistingDeckCard = false;
		bool doAddCard = false;
		// LockIn and HandOnly never add cards. HandPreferred adds the fallback card when the hand
		// holds no valid target. DeckPreferred first tries to draw a valid card from the deck and
		// adds the fallback card only when neither the hand nor the deck has one.
		switch (this.forgeTargetMode)
		{
		case ForgeTargetMode.LockIn:
		case ForgeTargetMode.HandOnly:
			break;
		case ForgeTargetMode.HandPreferred:
			if (!CardForgeHelper.HasValidTargetCardInHand(this.forgeUpgradeData, this.forgeUpgradeFilter, coreGameManagers))
			{
				doAddCard = true;
			}
			break;
		case ForgeTargetMode.DeckPreferred:
			if (!CardForgeHelper.HasValidTargetCardInHand(this.forgeUpgradeData, this.forgeUpgradeFilter, coreGameManagers))
			{
				if (CardForgeHelper.HasValidTargetCardInDeck(this.forgeUpgradeData, this.forgeUpgradeFilter, coreGameManagers))
				{
					drawExistingDeckCard = true;
				}
				else
				{
					doAddCard = true;
				}
			}
			break;
		default:
			break;
		}
		CardManager cardManager = coreGameManagers.GetCardManager();
		HandUI handUI = coreGameManagers.GetHandUI();
		if (drawExistingDeckCard)
		{
			List<CardState> list;
			using (GenericPools.GetList<CardState>(out list))
			{
				// One valid deck card is chosen with the battle RNG and drawn. The coroutine then
				// waits for the hand animations to end, plus 0.15 seconds, so the forge step sees
				// the card already in hand.
				if (CardForgeHelper.TryGetValidTargetCardsFromDeck(this.forgeUpgradeData, this.forgeUpgradeFilter, coreGameManagers, list))
				{
					CardState cardState = list.RandomElement(RngId.Battle);
					cardManager.DrawSpecificCard(cardState, false, HandUI.DrawSource.Deck, cardStatePlayed, 1, 1);
					yield return CoreUtil.WaitUntilOrBreak(() => !handUI.AreAnyCardsAnimating());
					yield return CoreUtil.WaitForSecondsOrBreak(0.15f, "C:\\jenkins\\workspace\\LansaLix_titan_production\\TitanClient\\Assets\\Scripts\\Cards\\CardEffects\\CardEffectForgeCard.cs", 106);
				}
			}
		}
		if (doAddCard)
		{
			// The fallback card goes straight to the hand pile. The coroutine then waits for
			// temporary card animations plus 0.15 seconds before forging.
			cardManager.AddNewCard(this.forgeAddCardData, CardPile.HandPile, false, false, null, true);
			yield return CoreUtil.WaitUntilOrBreak(() => !CardAnimator.AreAnyTempCardsAnimating());
			yield return CoreUtil.WaitForSecondsOrBreak(0.15f, "C:\\jenkins\\workspace\\LansaLix_titan_production\\TitanClient\\Assets\\Scripts\\Cards\\CardEffects\\CardEffectForgeCard.cs", 115);
		}
		// The forge step runs after any draw or add, so a newly placed card can be among its
		// targets.
		yield return CardForgeHelper.HandleForge(this.forgeTargetMode, this.forgeCount, this.forgeUpgradeData, this.forgeUpgradeFilter, this.forgeUpgradeLifetime, cardStatePlayed, coreGameManagers);
		yield break;
	}

	/// <summary>
	/// Returns 0 when there is no upgrade asset or no global manager instance, for example outside
	/// a running game. The target mode is read fresh from the effect state here, not from the field
	/// cached in Setup.
	/// </summary>
	public int GetNumCardTargets(CardState cardState, CardEffectState cardEffectState, CardStatistics cardStatistics)
	{
		if (this.forgeUpgradeData == null)
		{
			return 0;
		}
		AllGameManagers instance = AllGameManagers.Instance;
		ICoreGameManagers coreGameManagers = (instance != null) ? instance.GetCoreManagers() : null;
		if (coreGameManagers == null)
		{
			return 0;
		}
		ForgeTargetMode paramInt = (ForgeTargetMode)cardEffectState.GetAdditionalParamInt();
		return CardForgeHelper.GetNumCardTargets(this.forgeUpgradeData, this.forgeUpgradeFilter, paramInt, coreGameManagers);
	}

	public string GetTooltipBaseKey(CardEffectState cardEffectState)
	{
		return "CardEffectForgeCard";
	}

	public int GetDynamicStrength(CardEffectState cardEffectState, RelicManager relicManager)
	{
		return 0;
	}

	private int forgeCount;

	private CardUpgradeData forgeUpgradeData;

	private CardUpgradeMaskData forgeUpgradeFilter;

	private CardUpgradeLifetime forgeUpgradeLifetime;

	private ForgeTargetMode forgeTargetMode;

	private CardData forgeAddCardData;

	/// <summary>
	/// Set once at declaration and reported through FailedEffectErrorMessageKey.
	/// </summary>
	private CommonSelectionBehavior.SelectionError failedEffectErrorMessage = CommonSelectionBehavior.SelectionError.InvalidTarget;
}
