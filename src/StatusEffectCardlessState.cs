/// <summary>
/// Grants the endless immunity to a character whenever stacks of this status are added, whatever
/// the count.
/// </summary>
[SearchWindowPath(nameof(StatusEffectCategories.Other))]
public sealed class StatusEffectCardlessState : StatusEffectState {
	public const string StatusId = "cardless";

	public override void OnStacksAdded(CharacterState character, int numStacksAdded, CharacterState.AddStatusEffectParams addStatusEffectParams, ICoreGameManagers coreGameManagers) {
		character.AddImmunity("endless");
	}
}
