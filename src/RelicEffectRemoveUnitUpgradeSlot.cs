/// <summary>
/// Reports a fixed change of minus one upgrade slot for monster cards with subtype None, and shows
/// no fields in the editor inspector.
/// </summary>
public sealed class RelicEffectRemoveUnitUpgradeSlot : RelicEffectBase, IModifyCardUpgradeSlotCountRelicEffect, IRelicEffect
{
	public int Value
	{
		get
		{
			return -1;
		}
	}

	public CardType CardType
	{
		get
		{
			return CardType.Monster;
		}
	}

	public SubtypeData Subtype
	{
		get
		{
			return SubtypeData.None;
		}
	}

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return PropDescriptions.DisplayNone;
	}
}
