/*
 * Fades a material's tint alpha from 0 to 1 over a set number of seconds while keeping the colour
 * white, as a coroutine that runs when the component starts.
 */
using System.Collections;
using UnityEngine;

public class MapMaterialFadeInHelper : MonoBehaviour
{
    [SerializeField] private Material _particleMaterialWithTint;
    [SerializeField] private float _rampInTimeSeconds;
    
    IEnumerator Start()
    {
        if (_particleMaterialWithTint == null) yield break;
        _particleMaterialWithTint.SetColor("_TintColor", new Color(1f, 1f, 1f, 0f));
        float endTime = Time.time + _rampInTimeSeconds;
        while (Time.time < endTime)
        {
            // Alpha is the elapsed fraction: with a 2 second ramp and 0.5 s left, 1 - 0.5 / 2 =
            // 0.75.
            float newAlpha = 1f - (endTime - Time.time) / _rampInTimeSeconds;
            _particleMaterialWithTint.SetColor("_TintColor", new Color(1f, 1f, 1f, newAlpha));
            yield return false;
        }
        // This also covers a zero ramp time, where the loop never runs.
        _particleMaterialWithTint.SetColor("_TintColor", new Color(1f, 1f, 1f, 1f));
    }
}
