/*
 * Measures delay added during a scope: a context registers a fresh recorder with a shared
 * registry, each AddDelay on the registry is summed into every registered recorder, and disposing
 * unregisters it.
 */
using System.Collections.Generic;

public sealed class CombatDelayRecorders
{
    public void Add(CombatDelayRecorder recorder)
    {
        // Duplicates are ignored, so one AddDelay call never adds to the same recorder twice.
        if (!recorderEntries.Contains(recorder))
        {
            recorderEntries.Add(recorder);
        }
    }

    public void Remove(CombatDelayRecorder recorder)
    {
        recorderEntries.Remove(recorder);
    }

    public void AddDelay(float delay)
    {
        for (int i = 0; i < recorderEntries.Count; i++)
        {
            recorderEntries[i].AddDelay(delay);
        }
    }

    private List<CombatDelayRecorder> recorderEntries = new();
}

public sealed class CombatDelayRecorder
{
    public float Delay => delay;

    public void AddDelay(float setDelay)
    {
        delay += setDelay;
    }

    private float delay;
}

public struct CombatDelayRecorderContext : System.IDisposable
{
    private CombatDelayRecorders recorders;
    private CombatDelayRecorder recorderEntry;

    public CombatDelayRecorderContext(CombatDelayRecorders setRecorders)
    {
        recorders = setRecorders;
        // A new recorder starts at zero, so Delay reports only time added while this context is
        // registered.
        recorderEntry = new CombatDelayRecorder();
        recorders.Add(recorderEntry);
    }

    public float Delay => recorderEntry.Delay;

    public void Dispose()
    {
        recorders.Remove(recorderEntry);
    }
}
