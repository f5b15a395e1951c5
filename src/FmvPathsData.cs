/*
 * Maps platform encoding flags to FMV folders under StreamingAssets: a source path used at build
 * time and a path read at runtime. FindEntry returns the first authored entry whose flags cover
 * the requested platform. CollectEntriesToBuild gathers a distinct entry for each platform flag in
 * a build mask, logging an error and falling back to the PC entry when a platform has none.
 * GetFullRuntimePath resolves the folder for the running platform and falls back to the
 * StreamingAssets root when no entry matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

[CreateAssetMenu(fileName = "FmvPathsData", menuName = "Hades/FmvPathsData", order = 2519)]
public sealed class FmvPathsData : ScriptableObject
{
    [Serializable]
    public sealed class Entry
    {
        public FmvPlatformEncoding PlatformTypes => platformTypes;

        [SerializeField]
        [Tooltip("Relative to the StreamingAssets folder, where the FMVs live in git.")]
        private string buildSourcePath = "";

        [SerializeField]
        [Tooltip("Relative to the StreamingAssets folder, where the FMVs are at runtime.")]
        private string runtimePath = "";

        [SerializeField]
        [Tooltip("Which platforms use these paths.")]
        private FmvPlatformEncoding platformTypes;

        public string GetFullBuildSourcePath()
        {
            // Path.GetFullPath after Combine resolves segments such as ".." into an absolute path
            // under StreamingAssets.
            return Path.GetFullPath(Path.Combine(Application.streamingAssetsPath, buildSourcePath));
        }

        public string GetFullRuntimePath()
        {
            return Path.GetFullPath(Path.Combine(Application.streamingAssetsPath, runtimePath));
        }
    }

    [SerializeField]
    private List<Entry> entries = new List<Entry>();

    public List<Entry> CollectEntriesToBuild(FmvPlatformEncoding platformEncodingsInBuild)
    {
        List<Entry> entriesToBuild = new List<Entry>();

        EnumValuesCache<FmvPlatformEncoding> platformCache = new EnumValuesCache<FmvPlatformEncoding>();
        // Walks every FmvPlatformEncoding value and keeps only those set in the build mask.
        foreach (EnumValuesCache<FmvPlatformEncoding>.Elem<FmvPlatformEncoding> platformElem in platformCache)
        {
            var platformFlag = platformElem.value;
            if (platformEncodingsInBuild.HasFlag(platformFlag))
            {
                Entry entry = FindEntry(platformFlag);
                if (entry == null)
                {
                    Log.Error(LogGroups.Engine, $"No FMV path found for {platformFlag}.  Add an entry for it in the FmvPathsData scriptable object.");
                    entry = FindEntry(FmvPlatformEncoding.PC);
                }
                // One entry can cover several platforms; for example, an entry flagged for two
                // platforms that are both in the mask is added only once.
                if (entry != null && !entriesToBuild.Contains(entry))
                {
                    entriesToBuild.Add(entry);
                }
            }
        }

        return entriesToBuild;
    }

    /// <summary>
    /// HasFlag is true when every bit of platformEncoding is set in the entry's flags, and the
    /// first match in list order wins, so overlapping entries depend on their order.
    /// </summary>
    public Entry FindEntry(FmvPlatformEncoding platformEncoding)
    {
        foreach (Entry entry in entries)
        {
            if (entry.PlatformTypes.HasFlag(platformEncoding))
            {
                return entry;
            }
        }

        return null;
    }

    public string GetFullRuntimePath(IPlatformServices platformServices)
    {
        string fullRuntimePath = FindEntry(platformServices.GetFmvPlatformEncoding())?.GetFullRuntimePath();
        // The ?. yields null when no entry matches, and the root folder is returned in that case.
        return fullRuntimePath ?? Application.streamingAssetsPath;
    }
}
