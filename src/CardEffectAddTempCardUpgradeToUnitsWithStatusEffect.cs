/*
 * Keeps an upgrade on each target in step with how many stacks of the listed status effects it
 * carries. When the summed stacks reach the threshold in ParamInt and the target lacks the
 * upgrade, the upgrade is applied. When the sum is below the threshold and the target has the
 * upgrade, it is removed. With the default lifetime, the same change is also made to the temporary
 * upgrades of the card that spawned the unit. The HasUpgrade checks mean repeated plays neither
 * stack the upgrade nor remove it twice.
 */
using System.Collections;

[SearchWindowPath("Card Upgrade")]
public class CardEffectAddTempCardUpgradeToUnitsWithStatusEffect : CardEffectBase
{
	/// <summary>
	/// Filled by Setup from AdditionalParamInt1; ApplyEffect casts that parameter again itself.
	/// </summary>
	protected UnitUpgradeLifetimeTempOnly upgradeLifetime;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardUpgradeData),
				new PropDescription("Card Upgrade")
			},
			{
				CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt),
				new PropDescription("Status Count Threshold")
			},
			{
				CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.AdditionalParamInt1),
				new PropDescription("Upgrade Lifetime", CardUpgradeHelper.UpgradeLifetimeTempOnlyEditorTooltip, typeof(UnitUpgradeLifetimeTempOnly))
			},
			{
				CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamStatusEffects),
				new PropDescription("Status Effects")
			}
		};
	}

	public override void Setup(CardEffectState cardEffectState)
	{
		upgradeLifetime = (UnitUpgradeLifetimeTempOnly)cardEffectState.GetAdditionalParamInt1();
	}

	public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
	{
		// With no targets, the effect does not play.
		return cardEffectParams.targets.Count > 0;
	}

	public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
	{
		foreach (CharacterState target in cardEffectParams.targets)
		{
			CardUpgradeData paramCardUpgradeData = cardEffectState.GetParamCardUpgradeData();
			// A missing upgrade means each target is skipped.
			if (paramCardUpgradeData != null)
			{
				UnitUpgradeLifetimeTempOnly unitUpgradeLifetimeTempOnly = (UnitUpgradeLifetimeTempOnly)cardEffectState.GetAdditionalParamInt1();
				StatusEffectStackData[] paramStatusEffectStackData = cardEffectState.GetParamStatusEffectStackData();
				int paramInt = cardEffectState.GetParamInt();
				int statusEffectStacks = GetStatusEffectStacks(paramStatusEffectStackData, target);
				// Stacks of all listed effects are summed. With effects A and B, 2 stacks of A
				// plus 3 of B against a threshold of 5 gives 5 >= 5, so the upgrade applies. A
				// threshold of 0 or below always takes this branch.
				if (statusEffectStacks >= paramInt)
				{
					if (!target.HasUpgrade(paramCardUpgradeData))
					{
						CardUpgradeState cardUpgradeState = new CardUpgradeState();
						cardUpgradeState.Setup(paramCardUpgradeData, skipPersistentData: false, setIsFromHiddenTrigger: false);
						yield return target.ApplyCardUpgrade(cardUpgradeState, fromSpawn: false, "");
						// The default lifetime value, 0, also mirrors the upgrade onto the spawner
						// card; any other value changes only the unit.
						if (unitUpgradeLifetimeTempOnly == default(UnitUpgradeLifetimeTempOnly))
						{
							CardState spawnerCard = target.GetSpawnerCard();
							if (spawnerCard != null)
							{
								spawnerCard.ApplyTemporaryUpgrade(cardUpgradeState, null, null);
							}
						}
					}
				}
				else if (statusEffectStacks < paramInt && target.HasUpgrade(paramCardUpgradeData))
				{
					// Removal uses a new state set up from the same data, as the apply path does.
					CardUpgradeState cardUpgradeState = new CardUpgradeState();
					cardUpgradeState.Setup(paramCardUpgradeData, skipPersistentData: false, setIsFromHiddenTrigger: false);
					yield return target.RemoveCardUpgrade(cardUpgradeState, "", true, null);
					if (unitUpgradeLifetimeTempOnly == default(UnitUpgradeLifetimeTempOnly))
					{
						CardState spawnerCard = target.GetSpawnerCard();
						if (spawnerCard != null)
						{
							// Removal on the spawner targets its temporary modifiers, the
							// counterpart of ApplyTemporaryUpgrade above.
							spawnerCard.RemoveUpgrade(cardUpgradeState, spawnerCard.GetTemporaryCardStateModifiers(), null);
						}
					}
				}
			}
		}
	}

	private int GetStatusEffectStacks(StatusEffectStackData[] statusEffects, CharacterState targetCharacter)
	{
		int num = 0;
		foreach (StatusEffectStackData statusEffectStackData in statusEffects)
		{
			int statusEffectStacks = targetCharacter.GetStatusEffectStacks(statusEffectStackData.statusId);
			// Only positive stack counts are added; a listed effect the target lacks adds nothing.
			if (statusEffectStacks > 0)
			{
				num += statusEffectStacks;
			}
		}
		return num;
	}
}
