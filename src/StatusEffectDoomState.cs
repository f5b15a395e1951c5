/// <summary>
/// Once removal leaves no doom stacks, starts the character's sacrifice as a coroutine on the
/// combat manager and shows a localized notification.
/// </summary>
[SearchWindowPath("Clan")]
public sealed class StatusEffectDoomState : StatusEffectState
{
	public const string StatusId = "doom";

	public override void OnStacksRemoved(CharacterState character, int numStacksRemoved, ICoreGameManagers coreGameManagers)
	{
		if (character.GetStatusEffectStacks("doom") <= 0)
		{
			coreGameManagers.GetCombatManager().StartCoroutine(character.Sacrifice(null));
			character.ShowNotification("StatusEffect_Doom_NotificationText".Localize());
		}
	}
}
