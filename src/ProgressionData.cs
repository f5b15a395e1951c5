/*
 * Serialized asset holding point values for ascension levels, class levels and full card mastery
 * with and without a clan.
 */
using UnityEngine;


[CreateAssetMenu(menuName = "Hades/ProgressionData", order = 2405)]
public sealed class ProgressionData : ScriptableObject
{
    [SerializeField]    public int pointsPerAscensionLevel;
    [SerializeField]    public int pointsPerClassLevel;
    [SerializeField]    public int pointsForFullClanCardMastery;
    [SerializeField]    public int pointsForFullClanlessCardMastery;
};
