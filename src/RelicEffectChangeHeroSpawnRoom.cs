/*
 * Holds which floor heroes start on. It is read at Initialize from the second int parameter and
 * exposed as HeroesStarterRoomIndex.
 */
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.Serialization;

public sealed class RelicEffectChangeHeroSpawnRoom : RelicEffectBase, IHeroSpawnModificationRelicEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = new PropDescriptions {
            [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamInt2)] = new PropDescription ("Heroes Starter Room", "", typeof(StarterFloor))
            };
        return propDescriptions;
    }
    
    public int HeroesStarterRoomIndex { get; private set; }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        // The raw int is stored, and StarterFloor only labels it in the inspector; for example, 2
        // shows as ThirdFloor. Values outside 0 to 2 are not checked here.
        HeroesStarterRoomIndex = relicEffectData.GetParamInt2();
    }

    public enum StarterFloor
    {
        FirstFloor = 0,
        SecondFloor = 1,
        ThirdFloor = 2,
    }
}
