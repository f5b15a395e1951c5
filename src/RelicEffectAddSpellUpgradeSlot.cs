// adds a slot for modifying cards of the specified type/subtype
public sealed class RelicEffectAddSpellUpgradeSlot : RelicEffectBase, IModifyCardUpgradeSlotCountRelicEffect, IRelicEffect {
	public int Value => 1;
	public CardType CardType => global::CardType.Spell;
	public SubtypeData Subtype => SubtypeData.None;

	/// <summary>
	/// This effect has no configurable fields.
	/// </summary>
	public override PropDescriptions CreateEditorInspectorDescriptions() {
		return PropDescriptions.DisplayNone;
	}
}
