/*
 * Asset holding an inspector-assigned relic list; GetDataList returns that same list, not a copy.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "RelicDataList", menuName = "Hades/RelicDataList", order = 2210)]
public class RelicDataList : ScriptableObject
{
    [SerializeField]
    private List<RelicData> relicList;

    public List<RelicData> GetDataList()
    {
        return relicList;
    }

}
