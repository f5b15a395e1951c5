using LansaLix;
using UnityEngine;
using UnityEngine.UI;

public sealed class UnitAbilityIconUI : MonoBehaviour, IGameUISubComponent
{
	[SerializeField]
	[AssertNotNull]
	[IgnoreForUnitTest]
	private CharacterState characterState;
	
	[SerializeField]
	[AssertNotNull]
	private TooltipProviderComponent tooltipProvider;

	public CharacterState GetCharacterState()
	{
		return characterState;
	}

	public void RefreshTooltips(StatusEffectManager statusEffectManager, SaveManager saveManager)
	{
		tooltipProvider.ClearTooltips();
		// All ability tooltips are added in order after one clear; displayFirst false appends each
		// after the earlier ones.
		foreach (var (tooltip, _) in CharacterTooltipHelper.GetAbilityTooltips(characterState, statusEffectManager, saveManager))
		{
			tooltipProvider.AddTooltip(tooltip, displayFirst: false);
		}
	}
}
