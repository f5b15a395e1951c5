/*
 * A coroutine that waits until either the frame count matching a delay at an assumed framerate, or
 * that delay in real time, has passed, whichever comes first.
 */
using System.Collections;
using System.Diagnostics;
using UnityEngine;

public static class CoroutineHelper
{
    public static IEnumerator DelayForTimeOrFrameEquivalent(float delayTimeSecs, float assumedFramerate = 60f)
    {
        // Example: 0.5 s at 60 fps gives 30 frames, so the wait ends after 30 frames or 0.5 s on
        // the stopwatch. A delay of zero or less does not wait at all.
        int toWaitFrameCount = Mathf.CeilToInt(delayTimeSecs * assumedFramerate);
        Stopwatch stopwatch = Stopwatch.StartNew();
        int frameCounter = 0;
        while (frameCounter < toWaitFrameCount && stopwatch.Elapsed < System.TimeSpan.FromSeconds(delayTimeSecs))
        {
            yield return null;
            int num = frameCounter + 1;
            frameCounter = num;
        }
    }
}
