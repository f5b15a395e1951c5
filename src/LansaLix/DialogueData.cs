/*
 * Authored definition of one dialogue: its type, the characters and slots it references, a display
 * slot, the conditions that gate it, and its ordered phrases. DoesMeetConditions decides whether
 * it can be selected, and GetAddressableAssets reports the prefabs to load for it.
 */
using System.Collections.Generic;
using LansaLix.Loading;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace LansaLix
{
    /// <summary>
    /// Data definition for a specific dialogue unit (Named 'encounter' in game strings). This data is used to control the ink stories
    /// </summary>
    [CreateAssetMenu(fileName = "DialogueData", menuName = "Hades/Dialogue/DialogueData")]
    public sealed class DialogueData : GameData, IAddressableAssetOwner, IAssetKey, ICheatSearchable
    {
        /// <summary>
        /// Core is implicitly 0, and the others are pinned to 2 and 3. Unity serializes enum fields
        /// by number, so renumbering these changes what existing assets mean.
        /// </summary>
        public enum DialogueType
        {
            Core,
            Clan = 2,
            Railforged = 3,
        }

        [SerializeField] private DialogueType dialogueType = DialogueType.Clan;
        [SerializeField] private List<DialogueCharacterData> referencedCharacterDatas = new List<DialogueCharacterData>();
        [SerializeField] private List<DialogueSlotData> referencedSlotDatas = new List<DialogueSlotData>();
        [SerializeField] private DialogueSlotData slot = null;
        [SerializeField] private List<DialogueCondition> conditions = new List<DialogueCondition>();
        [SerializeField] private List<DialoguePhrase> phrases = new List<DialoguePhrase>();

        public const string PreviewEditorPrefKey = "PreviewDialogue";

        public DialogueType GetDialogueType()
        {
            return dialogueType;
        }

        public IReadOnlyList<DialogueCharacterData> GetReferencedCharacterDatas()
        {
            return referencedCharacterDatas;
        }

        public IReadOnlyList<DialogueSlotData> GetReferencedSlotDatas()
        {
            return referencedSlotDatas;
        }

        public DialogueSlotData GetSlot()
        {
            return slot;
        }

        public IReadOnlyList<DialogueCondition> GetConditions()
        {
            return conditions;
        }

        public IReadOnlyList<DialoguePhrase> GetPhrases()
        {
            return phrases;
        }

        public string Cheat_GetNameEnglish()
        {
            return string.Empty;
        }

        // IAddressableAsset
        public string GetAssetKey()
        {
            // The key is the Unity object name, so renaming the asset changes its key.
            return name;
        }

        /// <summary>
        /// Appends to the caller's list without clearing it: one visual prefab reference per
        /// referenced character and one background reference per referenced slot. The separate slot
        /// field adds nothing unless it also appears in referencedSlotDatas.
        /// </summary>
        public void GetAddressableAssets(List<AssetReference> addressableAssets)
        {
            foreach (DialogueCharacterData dataRef in referencedCharacterDatas)
            {
                addressableAssets.Add(dataRef.GetVisualPrefabRef());
            }
            foreach (DialogueSlotData slotRef in referencedSlotDatas)
            {
                addressableAssets.Add(slotRef.GetBackgroundPrefabRef());
            }
        }

        /// <summary>
        /// With priorityOnly set, any dialogue that is not Clan type fails at once. Otherwise every
        /// condition must hold; they are checked in order and checking stops at the first failure,
        /// and an empty list passes.
        /// </summary>
        public bool DoesMeetConditions(SaveManager saveManager, bool priorityOnly, DLC dlc)
        {
            if (priorityOnly && GetDialogueType() != DialogueType.Clan) {
                return false;
            }
            foreach (DialogueCondition condition in conditions)
            {
                if (!condition.DoesMeetCondition(saveManager, dlc))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
