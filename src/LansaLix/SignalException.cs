/*
 * Carries a message plus a SignalExceptionType value in the settable type property, which catch
 * blocks can inspect.
 */
using System;


namespace LansaLix
{
    public class SignalException : Exception
    {
        public SignalExceptionType type
        {
            get;
            set;
        }

        public SignalException()
        {
        }
        
        public SignalException(string message, SignalExceptionType exceptionType) : base(message)
        {
            this.type = exceptionType;
        }
    }
}
