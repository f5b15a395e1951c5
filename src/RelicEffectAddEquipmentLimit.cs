/*
 * Answers how many extra equipment slots a given character gets from three designer parameters set
 * in Initialize. GetAdditionalEquipmentSlots returns either the configured amount or zero, after
 * the subtype filter and the graft-only rule.
 */
using LansaLix;

/// <summary>
/// Relic effect that raises a character's equipment limit, optionally only for characters of one
/// subtype, or only for grafted equipment.
/// </summary>
public class RelicEffectAddEquipmentLimit : RelicEffectBase, IAddEquipmentLimitRelicEffect, IRelicEffect
{
	private int additionalEquipmentSlots;

	private bool onlyGraftEquipment;

	/// <summary>
	/// A null value or one marked IsNone turns the subtype filter off.
	/// </summary>
	private SubtypeData characterSubtypeData;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt),
				new PropDescription("Add Amount", "How much to raise the equipment limit")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool),
				new PropDescription("Only Graft Equipment", "Equipment limit is only raised for graft equipment.")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacterSubtype),
				new PropDescription("Character Subtypes", "Character Subtypes")
			}
		};
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		additionalEquipmentSlots = relicEffectData.GetParamInt();
		onlyGraftEquipment = relicEffectData.GetParamBool();
		characterSubtypeData = relicEffectData.GetParamCharacterSubtype();
	}

	/// <summary>
	/// Example with 2 slots, graft-only set and a matching subtype: a character with no grafted
	/// equipment gets 0, and one holding a grafted piece gets 2.
	/// </summary>
	public int GetAdditionalEquipmentSlots(CharacterState character)
	{
		// A set subtype that the character lacks yields 0, whatever the other settings are.
		if (characterSubtypeData != null && !characterSubtypeData.IsNone && !character.GetHasSubtype(characterSubtypeData))
		{
			return 0;
		}
		// Graft-only slots count only while the character carries grafted equipment.
		if (onlyGraftEquipment && !character.GetEquipment().Exists(equipment => equipment.HasTrait(typeof(CardTraitGraftedEquipment))))
		{
			return 0;
		}
		return additionalEquipmentSlots;
	}
}
