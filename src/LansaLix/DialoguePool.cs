using System.Collections.Generic;
using System;
using LansaLix;
using UnityEngine;

namespace LansaLix
{
    /// <summary>
    /// Pool of encounters that specify a Trigger condition for when this encounter collection can be rolled from.
    /// </summary>
    [Serializable]
    public sealed class DialoguePool
    {
        [SerializeField] private List<DialogueData> dialogues = new List<DialogueData>();
        [SerializeField] private DialogueTrigger trigger = null;

        public DialogueTrigger GetTrigger()
        {
            return trigger;
        }

        public IReadOnlyList<DialogueData> GetDialogues()
        {
            return dialogues;
        }

        /* 
        * Rolls a random, not yet completed dialogue from this pool whose conditions are met
        */
        public DialogueData RollDialogue(SaveManager saveManager, bool priorityOnly, DLC dlc)
        {
            using (GenericPools.GetList(out List<DialogueData> priorityDialogues))
            {
                foreach (DialogueData dialogue in dialogues)
                {
                    if (saveManager.GetMetagameSave().IsDialogueCompleted(dialogue.GetID(), dlc))
                        continue;

                    if (dialogue.DoesMeetConditions(saveManager, priorityOnly, dlc))
                    {
                        priorityDialogues.Add(dialogue);
                    }
                }

                return priorityDialogues.Count > 0 ? priorityDialogues.RandomElement(RngId.NonDeterministic) : null;
            }
        }
    }
}
