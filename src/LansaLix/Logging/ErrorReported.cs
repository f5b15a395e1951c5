/*
 * Carries one reported error: its kind, a message and an optional exception, all fixed at
 * construction. A report counts as valid unless its kind is Unknown, and as severe only for the
 * Exception and Desync kinds.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LansaLix.Logging
{
    public sealed class ErrorReported
    {
        public readonly ErrorReportedType type;
        public readonly string message = "";
        public readonly Exception exception;

        public bool IsValid() => this.type != ErrorReportedType.Unknown;

        public bool IsSevere() => this.type == ErrorReportedType.Exception ||
                                  this.type == ErrorReportedType.Desync;

        public ErrorReported() { }
        public ErrorReported(ErrorReportedType type, string message, Exception exception = null)
        {
            this.type = type;
            this.message = message;
            this.exception = exception;
        }
    }
}
