using UnityEngine;

/// <summary>
/// Flies an existing object (a reward's own icon) as a floating reward, in place of a pooled one.
/// </summary>
public sealed class FloatingRewardObjectUI : FloatingRewardUI
{
    /// <summary>
    /// Moves the object under parent, keeping where it is on the screen.
    /// </summary>
    public void SetParent(Transform parent)
    {
        transform.SetParent(parent, true);
    }

    /// <summary>
    /// The object keeps its own look; only the amount and the flight time are taken.
    /// </summary>
    public override void SetUp(Data data, float moveDuration)
    {
        base.SetUp(new Data { type = data.type, count = data.count, showCount = false, startPos = data.startPos }, moveDuration);
    }
}
