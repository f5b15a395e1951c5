/// <summary>
/// Exposes two fixed bonuses for the valor rebalance. The attack increase comes from ParamMinInt
/// and the armor increase from ParamMaxInt. Both are copied once in Initialize and returned
/// unchanged afterwards, so later changes to the effect data do not alter them.
/// </summary>
public class RelicEffectRebalanceValor : RelicEffectBase, IRebalanceValorRelicEffect, IRelicEffect
{
	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		this.attackIncrease = relicEffectData.GetParamMinInt();
		this.armorIncrease = relicEffectData.GetParamMaxInt();
	}

	public int AttackIncrease()
	{
		return this.attackIncrease;
	}

	public int ArmorIncrease()
	{
		return this.armorIncrease;
	}

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.Triggers),
				new PropDescription("Triggers", "")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamMinInt),
				new PropDescription("Attack Increase", "")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamMaxInt),
				new PropDescription("Armor Increase", "")
			}
		};
	}

	private int attackIncrease;

	private int armorIncrease;
}
