using System;

namespace Assets.Scripts.Networking
{
    /// <summary>
    /// A reply from the developers to feedback the player sent, as the feedback service returns
    /// it. Times are the service's UTC timestamps as text.
    /// </summary>
    [Serializable]
    public sealed class PlayerMessage
    {
        public string PlatformUserId;
        public string ThreadReference;
        public string OriginalFeedbackMessage;
        public string OriginalFeedbackCreatedUtc;
        public string Message;
        public string CreatedUtc;

        /// <summary>
        /// Whether the player has not read the reply yet.
        /// </summary>
        public bool IsNew;

        public void MarkAsRead()
        {
            IsNew = false;
        }
    }
}
