using System;
using System.Text;
using UnityEngine;

/// <summary>
/// The game's random numbers. Each RngId is its own stream of the active run's RandomState, so
/// draws for one system never change another's; NonDeterministic draws come from a generator of
/// their own that is neither seeded from the run nor saved.
/// </summary>
public static class RandomManager
{
    private static RandomState randomState;

    private static readonly HadesRNG nonDeterministicRng = new HadesRNG(Environment.TickCount);

    /// <summary>
    /// Draws from now on come from the given state, which the save data holds.
    /// </summary>
    public static void Init(RandomState state, SaveManager saveManager)
    {
        randomState = state;
    }

    /// <summary>
    /// Restarts a stream from its seed at the current node moved by offset, so what follows is
    /// the same every time for the same offset.
    /// </summary>
    public static void ResetRng(RngId rngId, int offset)
    {
        if (rngId == RngId.NonDeterministic || randomState == null)
        {
            return;
        }
        randomState.ResetRng(rngId, offset);
    }

    public static void AdvanceToNextNode()
    {
        randomState?.AdvanceToNextNode();
    }

    /// <summary>
    /// A reward offset for a merchant good: it differs between goods, and grows with each offer of
    /// the same good at the same node, so a good bought again rolls anew.
    /// </summary>
    public static int IncrMerchantGoodOffset(MerchantGoodState merchantGood)
    {
        int nodeSeed = randomState?.GetStreamSeed(RngId.Rewards) ?? 0;
        unchecked
        {
            return GetMurmurHash(merchantGood.RewardData.GetRngDeterminismID()) + merchantGood.IncrNumRngOffers(nodeSeed);
        }
    }

    /// <summary>
    /// MurmurHash3 (x86, 32-bit, seed 0) of the string's UTF-8 bytes: a stable offset for a name.
    /// </summary>
    public static int GetMurmurHash(string text)
    {
        byte[] data = Encoding.UTF8.GetBytes(text ?? string.Empty);
        const uint c1 = 0xcc9e2d51;
        const uint c2 = 0x1b873593;
        uint hash = 0;
        int blockCount = data.Length / 4;
        unchecked
        {
            for (int i = 0; i < blockCount; i++)
            {
                uint k = BitConverter.ToUInt32(data, i * 4);
                if (!BitConverter.IsLittleEndian)
                {
                    k = (k >> 24) | ((k >> 8) & 0xff00) | ((k << 8) & 0xff0000) | (k << 24);
                }
                k *= c1;
                k = (k << 15) | (k >> 17);
                k *= c2;
                hash ^= k;
                hash = (hash << 13) | (hash >> 19);
                hash = hash * 5 + 0xe6546b64;
            }

            uint tail = 0;
            int tailStart = blockCount * 4;
            switch (data.Length & 3)
            {
                case 3:
                    tail ^= (uint)data[tailStart + 2] << 16;
                    goto case 2;
                case 2:
                    tail ^= (uint)data[tailStart + 1] << 8;
                    goto case 1;
                case 1:
                    tail ^= data[tailStart];
                    tail *= c1;
                    tail = (tail << 15) | (tail >> 17);
                    tail *= c2;
                    hash ^= tail;
                    break;
            }

            hash ^= (uint)data.Length;
            hash ^= hash >> 16;
            hash *= 0x85ebca6b;
            hash ^= hash >> 13;
            hash *= 0xc2b2ae35;
            hash ^= hash >> 16;
            return (int)hash;
        }
    }

    /// <summary>
    /// A number from min up to but not including max, drawn from the stream. With warnIfEmpty, a
    /// range with max below min is logged.
    /// </summary>
    public static int Range(int min, int max, RngId rngId, bool warnIfEmpty = true)
    {
        if (warnIfEmpty && max < min)
        {
            Debug.LogWarning($"RandomManager.Range: empty range [{min}, {max}) for {rngId}");
        }
        return GetRng(rngId).Range(min, max);
    }

    /// <summary>
    /// A number from min to max, both included, drawn from the stream.
    /// </summary>
    public static float Range(float min, float max, RngId rngId)
    {
        return GetRng(rngId).Range(min, max);
    }

    /// <summary>
    /// Without an active run every stream draws from the non-deterministic generator.
    /// </summary>
    private static HadesRNG GetRng(RngId rngId)
    {
        if (rngId == RngId.NonDeterministic || randomState == null)
        {
            return nonDeterministicRng;
        }
        return randomState.GetRng(rngId);
    }
}
