/*
 * Replaces the unit ability cooldown of characters as they are added. The new value and the unit
 * kinds it applies to are read from the two integer parameters.
 */
using System;
using System.Collections;

public class RelicEffectModifyUnitAbilityCooldown : RelicEffectBase
{
    /// <summary>
    /// These are flag values so both kinds can be selected at once: 3 covers regular units and the
    /// pyre heart.
    /// </summary>
    [Flags]
    public enum UnitType
    {
        RegularUnits = 1 << 0,
        PyreHeart = 1 << 1,
    }

    private int newCooldown;
    private UnitType applicableUnitTypes;
    
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("New Cooldown", "", null, false),
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2)] = new PropDescription("Applicable Unit Types", "", typeof(UnitType), false)
        };
    }
    
    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
	    base.Initialize(relicState, relicData, relicEffectData);

        newCooldown = relicEffectData.GetParamInt();
        var paramInt2 = relicEffectData.GetParamInt2();
        // A stored 0 falls back to regular units only.
        applicableUnitTypes = paramInt2 == 0 ? UnitType.RegularUnits : (UnitType)paramInt2;
    }

    public override IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
    {
        var cooldown = character.GetUnitAbilityCooldown();
        // Only characters whose kind is selected and whose current cooldown is above zero are
        // changed, so units with a zero cooldown keep it.
        if (applicableUnitTypes.HasFlag(character.IsPyreHeart() ? UnitType.PyreHeart : UnitType.RegularUnits) && cooldown > 0)
        {
            character.SetUnitAbilityCooldown(newCooldown);
        }
        
        yield break;
    }
}
