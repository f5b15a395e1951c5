using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The saved random state of a run: one generator for each RngId, all derived from the run's
/// seed and the map node the run is at, so that a loaded run draws the same numbers again.
/// </summary>
[Serializable]
public sealed class RandomState
{
    [SerializeField]
    private int seed;

    [SerializeField]
    private int nodeIndex;

    [SerializeField]
    private List<HadesRNG> rngs = new List<HadesRNG>();

    public RandomState()
    {
    }

    public RandomState(int seed)
    {
        this.seed = seed;
        nodeIndex = 0;
        ResetAll();
    }

    /// <summary>
    /// The generator of the stream. Streams are added when a save predates them.
    /// </summary>
    public HadesRNG GetRng(RngId rngId)
    {
        int index = (int)rngId;
        while (rngs.Count <= index)
        {
            rngs.Add(new HadesRNG(GetStreamSeed((RngId)rngs.Count)));
        }
        return rngs[index];
    }

    /// <summary>
    /// The seed a stream starts from at the current node: the same run seed, node and stream always
    /// give the same seed, and different streams or nodes give different ones.
    /// </summary>
    public int GetStreamSeed(RngId rngId)
    {
        unchecked
        {
            int hash = seed;
            hash = hash * 486187739 + nodeIndex;
            hash = hash * 486187739 + (int)rngId;
            return hash;
        }
    }

    /// <summary>
    /// Restarts the stream from its seed at this node, moved by offset.
    /// </summary>
    public void ResetRng(RngId rngId, int offset)
    {
        HadesRNG rng = GetRng(rngId);
        unchecked
        {
            rng.Init(GetStreamSeed(rngId) + offset);
        }
    }

    /// <summary>
    /// Moves on to the next map node: every stream starts again from that node's seed, so what
    /// was drawn at earlier nodes does not change what is drawn at this one.
    /// </summary>
    public void AdvanceToNextNode()
    {
        nodeIndex++;
        ResetAll();
    }

    private void ResetAll()
    {
        rngs.Clear();
        int count = Enum.GetValues(typeof(RngId)).Length;
        for (int i = 0; i < count; i++)
        {
            rngs.Add(new HadesRNG(GetStreamSeed((RngId)i)));
        }
    }
}
