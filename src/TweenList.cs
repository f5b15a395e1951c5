using System.Collections.Generic;
using DG.Tweening;

/// <summary>
/// Keeps the sequences that its owner starts, so that they can all be killed together (for
/// example when the owner is destroyed).
/// </summary>
public class TweenList
{
    private readonly List<Tween> tweens = new List<Tween>();

    /// <summary>
    /// Starts a sequence that the list keeps; the name becomes its id.
    /// </summary>
    public Sequence CreateSequence(string name)
    {
        Sequence sequence = DOTween.Sequence();
        sequence.id = name;
        tweens.Add(sequence);
        return sequence;
    }

    /// <summary>
    /// Forgets the tweens that have finished or been killed.
    /// </summary>
    public void Prune()
    {
        tweens.RemoveAll(tween => !tween.IsActive());
    }

    public void KillAll()
    {
        foreach (Tween tween in tweens)
        {
            tween.Kill();
        }
        tweens.Clear();
    }
}
