using System;

namespace Assets.Scripts.Networking
{
    /// <summary>
    /// A service reply that lists the player's messages; replies of other kinds have no list.
    /// </summary>
    [Serializable]
    public sealed class PlayerMessagesWrapper
    {
        public PlayerMessage[] PlayerMessages;

        public bool IsPlayerMessagesResponse => PlayerMessages != null;
    }
}
