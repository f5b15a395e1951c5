namespace LansaLix
{
    /// <summary>
    /// The occasions on which character dialogue is rolled and shown.
    /// </summary>
    public enum DialogueTriggerType
    {
        OptionalOutpostAppearance,
        OptionalRiftStationAppearance,
        MenuConversation1,
        MenuConversation2
    }
}
