/*
 * Describes a character who appears in story events: its id, a localized display name, key art, an
 * optional background frame, and whether its lines use speech bubbles.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Hades/StoryCharacterData", order = 2109)]
public class StoryCharacterData : GameData
{
	[UnityEngine.Serialization.FormerlySerializedAs("id")]
	public string characterId;
    [SerializeField, LocalizedTextKey(false, true)] private string displayNameKey;
    public string displayName => displayNameKey?.Localize();
	public GameObject eventKeyArtPrefab;
	public StoryEventAssetFrame backgroundOverridePrefab;
	public bool useSpeechBubble = true; // if false, don't use speech bubbles
}
