/*
 * A dialogue character asset, created from the asset menu, that holds a localized name key, an
 * addressable visual prefab reference and a gender, each read through a getter.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace LansaLix
{
    [CreateAssetMenu( fileName = "DialogueCharacterData", menuName = "Hades/Dialogue/DialogueCharacterData")]
    public sealed class DialogueCharacterData : GameData
    {
        [SerializeField, LocalizedTextKey( false, false )] private string nameKey;
        /// <summary>
        /// Starts as an empty reference rather than null.
        /// </summary>
        [SerializeField, AssertNotNull] private AssetReferenceGameObject visualPrefabRef = new AssetReferenceGameObject();
        [SerializeField] private CharacterChatterData.Gender gender;
        
        public string GetNameKey() => nameKey;
        public AssetReferenceGameObject GetVisualPrefabRef() => visualPrefabRef;
        public CharacterChatterData.Gender GetGender() => gender;
    }
}
