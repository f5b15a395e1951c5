/*
 * Relic effect exposing a read-only random order of waves as ints.
 */
using System.Collections.Generic;

public interface IRandomizeWaveOrderRelicEffect : IRelicEffect
{
	IReadOnlyList<int> RandomWaveOrder { get; }
}
