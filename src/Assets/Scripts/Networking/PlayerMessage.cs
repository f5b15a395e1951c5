using System;
using UnityEngine;

namespace Assets.Scripts.Networking
{
    /// <summary>
    /// A reply from the developers to feedback the player sent, as the backend returns it.
    /// </summary>
    [Serializable]
    public sealed class PlayerMessage
    {
        [SerializeField] private bool isNew;
        [SerializeField] private string platformUserId;
        [SerializeField] private string originalFeedbackCreatedUtc;
        [SerializeField] private string originalFeedbackMessage;
        [SerializeField] private string createdUtc;
        [SerializeField] private string message;
        [SerializeField] private string threadReference;

        public bool IsNew => isNew;
        public string PlatformUserId => platformUserId;
        public string OriginalFeedbackCreatedUtc => originalFeedbackCreatedUtc;
        public string OriginalFeedbackMessage => originalFeedbackMessage;
        public string CreatedUtc => createdUtc;
        public string Message => message;
        public string ThreadReference => threadReference;
    }

    /// <summary>
    /// A backend response body that may carry the player's messages; NetworkCaller keeps them
    /// when it does.
    /// </summary>
    [Serializable]
    public sealed class PlayerMessagesWrapper
    {
        [SerializeField] private PlayerMessage[] playerMessages;

        public bool IsPlayerMessagesResponse => playerMessages != null;
        public PlayerMessage[] PlayerMessages => playerMessages;
    }
}
