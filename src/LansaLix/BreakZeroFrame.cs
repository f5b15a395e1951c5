/*
 * An empty YieldInstruction subclass with no state or behaviour of its own.
 */
using UnityEngine;

namespace LansaLix
{
    public sealed class BreakZeroFrame : YieldInstruction
    {
        public BreakZeroFrame(){}
    }
}
