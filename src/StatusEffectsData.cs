/*
 * A data asset holding a serialized list of StatusEffectData entries. The getter returns that list
 * itself, so changes made by a caller change the asset's list.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "StatusEffectsData", menuName = "Hades/StatusEffectsData", order = 2402)]
public class StatusEffectsData : ScriptableObject
{
    [SerializeField]
    private List<StatusEffectData> statusEffectData;

    public List<StatusEffectData> GetStatusEffectData()
    {
        return statusEffectData;
    }
}
