/*
 * Stores the authored dialogue content: a base and a Railforged story-progression list, a separate
 * Railforged goal-only progression list, and the dialogue pools. Callers pick a progression list
 * by DLC and look up a pool by the trigger type of its DialogueTrigger.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace LansaLix
{
    /// <summary>
    /// The Asset that houses the data for all character dialogue that can trigger on both main menu and encounters.
    /// </summary>
    [CreateAssetMenu(fileName = "DialogueCollectionData", menuName = "Hades/Dialogue/DialogueCollectionData")]
    public sealed class DialogueCollectionData : ScriptableObject
    {
        [SerializeField] private List<StoryProgressionData> storyProgression = new List<StoryProgressionData>();
        [SerializeField] private List<StoryProgressionData> storyProgressionRailforged = new List<StoryProgressionData>();
        [SerializeField] private List<StoryProgressionData> goalOnlyProgressionRailforged = new List<StoryProgressionData>();
        [SerializeField] private List<DialoguePool> dialoguePools = new List<DialoguePool>();
        

        /// <summary>
        /// Only DLC.Railforged selects the Railforged list; every other DLC value falls back to the
        /// base storyProgression list.
        /// </summary>
        public IReadOnlyList<StoryProgressionData> GetStoryProgressionDatas(DLC dlc)
        {
            if (dlc == DLC.Railforged) {
                return storyProgressionRailforged;
            }
            return storyProgression;
        }

        public IReadOnlyList<StoryProgressionData> GetGoalOnlyProgressionRailforgedDatas()
        {
            return goalOnlyProgressionRailforged;
        }

        /// <summary>
        /// Uses the same DLC choice as GetStoryProgressionDatas, then reads the entry at
        /// progressionIndex through the GetValueOrDefault list extension.
        /// </summary>
        public StoryProgressionData GetStoryProgressionData(int progressionIndex, DLC dlc)
        {
            if (dlc == DLC.Railforged) {
                return storyProgressionRailforged.GetValueOrDefault(progressionIndex);
            }
            return storyProgression.GetValueOrDefault(progressionIndex);
        }

        public IReadOnlyList<DialoguePool> GetDialoguePools()
        {
            return dialoguePools;
        }

        /// <summary>
        /// A linear scan in list order, so when several pools share a trigger type the first one
        /// wins; null means no pool has that type.
        /// </summary>
        public DialoguePool GetDialoguePool(DialogueTriggerType triggerType)
        {
            foreach (DialoguePool pool in dialoguePools)
            {
                if (pool.GetTrigger().GetTriggerType() == triggerType)
                {
                    return pool;
                }
            }

            return null;
        }
    }
}
