/*
 * Describes a build by number and commit hash, read from a comma-separated "build_number" text
 * resource or made as an unknown placeholder. The "editor" and "-1" numbers mark editor runs and
 * missing data.
 */
using System;
using UnityEngine;

[Serializable]
public class BuildVersion
{
    public const string NoVersion = "-1";
    public const string Editor = "editor";
    public string number = "";
    public string commitHash = "";
    public BuildVersion(string buildNumber, string commitHash)
    {
        number = buildNumber;
        this.commitHash = commitHash;
    }
    public static BuildVersion CreateUnknownVersion() => new BuildVersion(NoVersion, "");
    public static BuildVersion LoadBuildVersion(bool suppressExceptions = false)
    {
        string text = "";
        TextAsset textAsset = Resources.Load<TextAsset>("build_number");
        if (textAsset != null)
        {
            text = textAsset.text;
            Resources.UnloadAsset(textAsset);
        }
        // When the resource is missing or its number is empty, the number is "editor" in the
        // editor and "-1" elsewhere.
        string defaultNumber = (Application.isEditor ? Editor : NoVersion);
        string[] array = text.Split(',');
        // Example: "123, abc" splits to "123" and " abc", so Trim gives number "123" and hash
        // "abc"; empty text splits to one empty entry, so the default is used.
        string buildNumber = ((array.Length != 0 && !string.IsNullOrEmpty(array[0])) ? array[0] : defaultNumber).Trim();
        string commitHash = ((array.Length > 1) ? array[1] : string.Empty).Trim();
        return new BuildVersion(buildNumber, commitHash);
    }
    public BuildVersion Copy() => new BuildVersion(number, commitHash);
    public override string ToString() => JsonUtility.ToJson(this);
    public static bool IsSpecialBuildNumber(string buildNumber) => buildNumber == Editor || buildNumber == NoVersion;
}
