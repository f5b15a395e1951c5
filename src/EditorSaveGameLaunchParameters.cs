/*
 * Holds serializable launch settings for starting from a save in the editor: run type, share code,
 * save data kind, endless and replay flags, replay options and a scenario name.
 */
using System;

[Serializable]
public sealed class EditorSaveGameLaunchParameters
{
	public RunType runTypeLaunch = RunType.EditorSaveGame;

	public string sharecodeLaunch = "";

	public SaveDataType saveDataType = SaveDataType.SaveData;

	public bool launchAsEndless;

	public bool playReplay;

	public ReplayLaunchOptions replayOptions;

	public string scenarioName = "";
}
