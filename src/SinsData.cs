/*
 * RelicData subtype that only sets its relic type key. RelicState.FromSin tests for this type.
 */
using UnityEngine;
using LansaLix;

public sealed class SinsData : RelicData
{
    public override string RelicTypeKey { get; } = "RelicType_Sin";
}
