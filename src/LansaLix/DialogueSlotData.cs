using System;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace LansaLix
{
    /// <summary>
    /// Dialogue slots are what the dialogue display client uses to show characters. Each slot has a position and character binding (on only one slot).
    /// Characters (DialogueCharacterData) are tied to one visual prefab for now.
    /// </summary>
    [CreateAssetMenu(fileName = "DialogueSlotData", menuName = "Hades/Dialogue/DialogueSlotData")]
    public sealed class DialogueSlotData : GameData
    {
        [SerializeField] private DialogueSlotType slotType = default;
        [SerializeField] private AssetReferenceGameObject backgroundPrefabRef = new AssetReferenceGameObject();

        public DialogueSlotType GetSlotType()
        {
            return slotType;
        }

        public AssetReferenceGameObject GetBackgroundPrefabRef()
        {
            return backgroundPrefabRef;
        }

        /// <summary>
        /// Lower-cased form of the id below, for case-insensitive matching.
        /// </summary>
        public string GetBackgroundId()
        {
            return GetBackgroundIdFullCase().ToLower();
        }

        /// <summary>
        /// The id is the asset name with the "DialogueSlot_" prefix removed. For example, an asset
        /// named "DialogueSlot_Forest" gives "Forest".
        /// </summary>
        public string GetBackgroundIdFullCase()
        {
            return name.Replace("DialogueSlot_", "").Trim();
        }
    }
}
