namespace LansaLix
{
    /// <summary>
    /// Downloadable content. None is the base game, which is always installed and enabled.
    /// </summary>
    public enum DLC
    {
        None,
        Railforged
    }
}
