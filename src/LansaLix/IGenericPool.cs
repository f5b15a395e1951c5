namespace LansaLix
{
    /// <summary>
    /// The counts of a GenericPool, whatever it holds, for GenericPools.GetReport.
    /// </summary>
    public interface IGenericPool
    {
        int GetNumActive();
        int GetNumAlloced();
        int GetMaxExpectedSize();
    }

    /// <summary>
    /// Told each time a GenericPool hands the object out.
    /// </summary>
    public interface IGenericPoolObjectOnGet
    {
        void OnGetGenericPoolObject();
    }

    /// <summary>
    /// Told each time the object goes back into its GenericPool.
    /// </summary>
    public interface IGenericPoolObjectOnRelease
    {
        void OnReleaseGenericPoolObject();
    }

    /// <summary>
    /// Sets how many of the object may be out of its pool at once before the pool warns.
    /// </summary>
    public interface IGenericPoolObjectMaxExpectedSize
    {
        int GetGenericPoolMaxExpectedSize();
    }

    /// <summary>
    /// Makes a development build log an error, not a warning, when more than the expected number
    /// are out of the pool.
    /// </summary>
    public interface IGenericPoolObjectErrorWhenOverMaxExpected
    {
    }
}
