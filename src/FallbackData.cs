/*
 * Asset holding fallback prefabs for card and character data that lack their own, exposed through
 * plain getters.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Hades/FallbackData", order = 2506)]
public class FallbackData : ScriptableObject
{
    [SerializeField]
    [Tooltip("When a CardData doesn't have a prefab, use this one as the fallback.")]
    private GameObject defaultCardPrefab;

    [SerializeField]
    [Tooltip("When a CharacterData doesn't have a prefab, use this one as the fallback.")]
    private GameObject defaultCharacterPrefab;

    /// <summary>
    /// Returns null if no prefab was assigned in the inspector.
    /// </summary>
    public GameObject GetDefaultCardPrefab()
    {
        return defaultCardPrefab;
    }

    public GameObject GetDefaultCharacterPrefab()
    {
        return defaultCharacterPrefab;
    }
}
