using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Small helpers used all over the game: build flavour checks, range checks, waits for
/// coroutines, and file housekeeping.
/// </summary>
public static class CoreUtil
{
    /// <summary>
    /// The longest that WaitUntilOrBreak waits, in real seconds, before it gives up.
    /// </summary>
    public const float MaxWaitUntilSeconds = 30f;

    #region Build flavour

    public static bool IsEditor() => Application.isEditor;

    public static bool IsDevelopmentBuild() => Debug.isDebugBuild;

    public static bool IsProductionBuild() => !Debug.isDebugBuild;

    public static bool IsStandaloneWindows() => Application.platform == RuntimePlatform.WindowsPlayer;

    /// <summary>
    /// This is the full game, not a demo.
    /// </summary>
    public static bool IsDemoBuild() => false;

    public static bool IsPaxDemoBuild() => false;

    public static bool IsPressBuild() => false;

    /// <summary>
    /// The standalone build runs without Steam.
    /// </summary>
    public static bool IsSteamBuild() => false;

    public static bool IsSwitchBuild() => false;

    public static bool IsPS5Build() => false;

    public static bool IsXboxBuild() => false;

    #endregion

    #region Values

    /// <summary>
    /// Whether min &lt;= value &lt;= max.
    /// </summary>
    public static bool INRANGE(this int value, int min, int max) => value >= min && value <= max;

    /// <summary>
    /// Whether min &lt;= value &lt;= max.
    /// </summary>
    public static bool INRANGE(float value, float min, float max) => value >= min && value <= max;

    public static int Clamp(int value, int min, int max) => value < min ? min : (value > max ? max : value);

    public static float Clamp(float value, float min, float max) => value < min ? min : (value > max ? max : value);

    public static bool DidChange(Vector2 previous, Vector2 current) => previous != current;

    /// <summary>
    /// An element picked from the list with the given random stream; default for an empty list.
    /// </summary>
    public static T RandomElement<T>(IReadOnlyList<T> list, RngId rngId)
    {
        if (list == null || list.Count == 0)
        {
            return default;
        }
        return list[RandomManager.Range(0, list.Count, rngId)];
    }

    /// <summary>
    /// A copy of the array, or null for null.
    /// </summary>
    public static T[] CopyNullable<T>(this T[] array) => array == null ? null : (T[])array.Clone();

    /// <summary>
    /// Copies as much of the length as both arrays have room for, and returns how many elements
    /// were copied.
    /// </summary>
    public static int ArrayCopySafe<T>(T[] source, int sourceIndex, T[] destination, int destinationIndex, int length)
    {
        if (source == null || destination == null || sourceIndex < 0 || destinationIndex < 0)
        {
            return 0;
        }
        int count = Math.Min(length, Math.Min(source.Length - sourceIndex, destination.Length - destinationIndex));
        if (count <= 0)
        {
            return 0;
        }
        Array.Copy(source, sourceIndex, destination, destinationIndex, count);
        return count;
    }

    /// <summary>
    /// A type's name as written in code, with its generic arguments: List&lt;Int32&gt;.
    /// </summary>
    public static string GetDebugName(Type type)
    {
        if (!type.IsGenericType)
        {
            return type.Name;
        }
        string name = type.Name;
        int tick = name.IndexOf('`');
        if (tick >= 0)
        {
            name = name.Substring(0, tick);
        }
        return name + "<" + string.Join(", ", type.GetGenericArguments().Select(GetDebugName)) + ">";
    }

    public static string FormatExceptionString(string source, string message, Exception exception)
    {
        return $"[{source}] {message}: {exception.GetType().Name}: {exception.Message}\n{exception.StackTrace}";
    }

    #endregion

    #region Coroutines

    /// <summary>
    /// Waits for the given game time. When time runs faster than normal and one frame already
    /// exceeds the duration, or the duration is zero or less, the wait is skipped and the caller
    /// goes on in the same frame. The caller's file and line are filled in by the compiler.
    /// </summary>
    public static IEnumerator WaitForSecondsOrBreak(float seconds, [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
    {
        if (Time.timeScale > 1f && Time.deltaTime > seconds)
        {
            seconds = 0f;
        }
        if (seconds > 0f && !Mathf.Approximately(seconds, 0f))
        {
            yield return new WaitForSeconds(seconds);
        }
    }

    /// <summary>
    /// Waits until the condition holds, but no longer than MaxWaitUntilSeconds of real time: a
    /// condition that never comes true is logged with the caller's place and the wait ends.
    /// </summary>
    public static IEnumerator WaitUntilOrBreak(Func<bool> condition, [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
    {
        float start = Time.realtimeSinceStartup;
        while (!condition())
        {
            if (Time.realtimeSinceStartup - start > MaxWaitUntilSeconds)
            {
                Debug.LogWarning($"CoreUtil.WaitUntilOrBreak: gave up after {MaxWaitUntilSeconds}s at {Path.GetFileName(callerFilePath)}:{callerLineNumber}");
                yield break;
            }
            yield return null;
        }
    }

    #endregion

    #region Files

    /// <summary>
    /// Keeps the newest maxNumFiles files matching the pattern in the folder of filePath and
    /// deletes the rest.
    /// </summary>
    public static void DeleteExcessFiles(string filePath, string searchPattern, int maxNumFiles)
    {
        DeleteExcessFilesInDir(Path.GetDirectoryName(filePath), searchPattern, maxNumFiles);
    }

    /// <summary>
    /// Keeps the newest maxNumFiles files matching the pattern in the folder and deletes the
    /// rest. A missing folder is left alone.
    /// </summary>
    public static void DeleteExcessFilesInDir(string directory, string searchPattern, int maxNumFiles)
    {
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
        {
            return;
        }
        IEnumerable<FileInfo> excessFiles = new DirectoryInfo(directory).GetFiles(searchPattern)
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .Skip(Math.Max(maxNumFiles, 0));
        foreach (FileInfo file in excessFiles)
        {
            try
            {
                file.Delete();
            }
            catch (IOException exception)
            {
                Debug.LogWarning(FormatExceptionString(nameof(CoreUtil), "Could not delete " + file.Name, exception));
            }
        }
    }

    /// <summary>
    /// Copies numBytes bytes from the source's position on to the destination (fewer if the
    /// source ends first).
    /// </summary>
    public static void CopyStream(Stream source, Stream destination, long numBytes)
    {
        byte[] buffer = new byte[81920];
        while (numBytes > 0)
        {
            int read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, numBytes));
            if (read <= 0)
            {
                break;
            }
            destination.Write(buffer, 0, read);
            numBytes -= read;
        }
    }

    #endregion
}
