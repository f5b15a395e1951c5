namespace LansaLix
{
    /// <summary>
    /// What went wrong in a signal, carried by SignalException.
    /// </summary>
    public enum SignalExceptionType
    {
        NullListener
    }
}
