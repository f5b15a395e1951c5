namespace LansaLix.Audio
{
    /// <summary>
    /// Which audio source pool a sound effect plays from; MustPlay has a small pool of its own so
    /// that it plays even when the normal pool is busy.
    /// </summary>
    public enum AudioSfxPriority
    {
        Normal,
        MustPlay,
    }
}
