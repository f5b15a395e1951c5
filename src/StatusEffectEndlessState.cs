/*
 * When triggered, sets the spawner card's standby-pile removal override to the deck pile and shows
 * a notification. The affected character is the associated one when fromEaten is set and the
 * attacked one otherwise. In preview mode only the notification appears.
 */
using System.Collections;

[SearchWindowPath("Core")]
public sealed class StatusEffectEndlessState : StatusEffectState
{
	public const string StatusId = "endless";

	protected override IEnumerator OnTriggered(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
	{
		CharacterState character = inputTriggerParams.fromEaten ? inputTriggerParams.associatedCharacter : inputTriggerParams.attacked;
		if (character == null)
		{
			yield break;
		}
		CardState spawnerCard = character.GetSpawnerCard();
		if (spawnerCard != null)
		{
			if (!character.PreviewMode)
			{
				spawnerCard.SetRemoveFromStandByPileOverride(CardPile.DeckPile);
			}
			character.ShowNotification("StatusEffect_Endless_NotificationText".Localize());
		}
		yield break;
	}
}
