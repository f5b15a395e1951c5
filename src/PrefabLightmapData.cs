/*
 * On Start, merges the lightmap textures stored with a prefab instance into the scene's lightmap
 * list and points each recorded renderer at the matching entry. Prefab lightmaps already in the
 * scene, matched by color texture, are reused; others are appended after the existing ones, and
 * the resulting index map drives the per-renderer update. Listed baked lights are then
 * deactivated.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

public class PrefabLightmapData : MonoBehaviour
{
    /// <summary>
    /// Per-renderer lightmap index (into _lightmaps, not the scene list) and scale-offset to
    /// restore.
    /// </summary>
    [SerializeField] RendererInfo[] _rendererInfo;
    [SerializeField] Texture2D[] _lightmaps;
    [SerializeField] Light[] _lightsToDisable;

    /// <summary>
    /// Set after the first full run so later calls return early.
    /// </summary>
    bool _hasAppliedLightmaps;

    void Start()
    {
        ApplyLightmaps();
    }

    bool HasLightmaps() => _rendererInfo != null && _rendererInfo.Length > 0;

    void ApplyLightmaps()
    {
        if (!HasLightmaps() || _hasAppliedLightmaps)
            return;

        var currlightmaps = LightmapSettings.lightmaps;

        // Maps each prefab lightmap index to its slot in the combined scene list; e.g. with 3
        // scene lightmaps, a prefab lightmap matching scene slot 1 maps to 1 and an unmatched one
        // maps to 3.
        int[] mapPrefabLmIdxToSceneLmIdx = new int[_lightmaps.Length];

        // Next free slot in the combined list; it ends equal to the combined list's total length.
        int combinedLmIdx = currlightmaps.Length;
        var newLightmaps = new List<LightmapData>(_lightmaps.Length);
        for (int prefabLmIdx = 0; prefabLmIdx < _lightmaps.Length; prefabLmIdx++)
        {
            // search for existing lightmap on scene
            int sceneLmIdx;
            for (sceneLmIdx = 0; sceneLmIdx < currlightmaps.Length; sceneLmIdx++)
            {
                if (_lightmaps[prefabLmIdx] == currlightmaps[sceneLmIdx].lightmapColor)
                {
                    break;
                }
            }

            // Lightmap already exists on scene
            if (sceneLmIdx < currlightmaps.Length)
            {
                mapPrefabLmIdxToSceneLmIdx[prefabLmIdx] = sceneLmIdx;
            }
            // It's still not in the scene, so add it in
            else
            {
                mapPrefabLmIdxToSceneLmIdx[prefabLmIdx] = combinedLmIdx;
                var lightmap = new LightmapData();
                lightmap.lightmapColor = _lightmaps[prefabLmIdx];
                newLightmaps.Add(lightmap);
                combinedLmIdx++;
            }
        }

        LightmapSettings.lightmapsMode = LightmapsMode.NonDirectional;
        if (newLightmaps.Count > 0)
        {
            // Only rebuilt when something new was added; existing entries keep their indices, so
            // renderers already using them are unaffected.
            var combinedLightmaps = new LightmapData[combinedLmIdx];
            currlightmaps.CopyTo(combinedLightmaps, 0);
            newLightmaps.ToArray().CopyTo(combinedLightmaps, currlightmaps.Length);
            LightmapSettings.lightmaps = combinedLightmaps;
        }

        ApplyRendererInfo(_rendererInfo, mapPrefabLmIdxToSceneLmIdx);
        TurnOffBakedLights();

        _hasAppliedLightmaps = true;
    }

    static void ApplyRendererInfo(RendererInfo[] infos, int[] mapPrefabLmIdxToSceneLmIdx)
    {
        for (int i = 0; i < infos.Length; i++)
        {
            var info = infos[i];
            // info.lightmapIndex must be a valid index into _lightmaps, since it is looked up in
            // the map.
            info.renderer.lightmapIndex = mapPrefabLmIdxToSceneLmIdx[info.lightmapIndex];
            info.renderer.lightmapScaleOffset = info.lightmapOffsetScale;
        }
    }

    void TurnOffBakedLights()
    {
        foreach (Light light in _lightsToDisable)
            light.gameObject.SetActive(false);
    }

    [System.Serializable]
    struct RendererInfo
    {
        public Renderer renderer;
        public int lightmapIndex;
        public Vector4 lightmapOffsetScale;
    }
}
