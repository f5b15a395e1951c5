using System;
using LansaLix;
using UnityEngine;

namespace LansaLix
{
    /// <summary>
    /// Condition to meet for a dialogue pool to be unlocked and ready to roll from
    /// </summary>
    [Serializable]
    public sealed class DialogueTrigger
    {
        /// <summary>
        /// The only setting a pool's trigger has; pools are looked up by this type.
        /// </summary>
        [SerializeField] private DialogueTriggerType type = default;

        public DialogueTriggerType GetTriggerType()
        {
            return type;
        }
    }
}
