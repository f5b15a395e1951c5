/*
 * Shows an emote sprite on an image by fading it in over 0.25 s, holding it for 0.75 s, then
 * fading it out over 0.25 s. Each fade advances once per frame with smoothstep easing.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public static class EmoteAnimationHelper
{
    private const float EmoteFadeTime = 0.25f;

    private const float EmoteWaitTime = 0.75f;

    public static IEnumerator EmoteAnimationCoroutine(Image image, Sprite sprite)
    {
        image.color = Color.clear;
        image.sprite = sprite;
        yield return YieldForDuration(EmoteFadeTime, delegate(float step)
        {
            image.color = Color.Lerp(Color.clear, Color.white, step);
        });
        yield return new WaitForSeconds(EmoteWaitTime);
        yield return YieldForDuration(EmoteFadeTime, delegate(float step)
        {
            image.color = Color.Lerp(Color.white, Color.clear, step);
        });
    }

    /// <summary>
    /// Progress is normalized to 0–1 of the duration, and Epsilon keeps a zero duration from
    /// dividing by zero. The last step can overshoot 1, but SmoothStep clamps it. Example: 0.25 s
    /// at 60 fps takes about 15 frames.
    /// </summary>
    private static IEnumerator YieldForDuration(float duration, Action<float> callback)
    {
        float time = 0f;
        while (time < 1f)
        {
            yield return null;
            time += Time.deltaTime / (duration + Mathf.Epsilon);
            float step = Mathf.SmoothStep(0f, 1f, time);
            callback?.Invoke(step);
        }
    }
}
