/*
 * Compares two resolutions field by field: width, height and refresh rate ratio must all match.
 */
using UnityEngine;

public static class UnityEngineResolutionExtensions
{
    public static bool Equals(Resolution self, Resolution other)
    {
        return self.width == other.width &&
               self.height == other.height &&
               self.refreshRateRatio.Equals(other.refreshRateRatio);
    }
}
