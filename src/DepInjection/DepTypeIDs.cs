namespace DepInjection
{
    /// <summary>
    /// The kind of dependency that DepInjector.GetInstance is asked for.
    /// </summary>
    public enum DepTypeIDs
    {
        API
    }
}
