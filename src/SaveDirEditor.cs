/*
 * Puts environment data in an editor-save folder under the root for every network environment,
 * Production included, which the base class instead maps to the root itself.
 */
using System.IO;

public sealed class SaveDirEditor : SaveDirStandalone {

	public const string EditorSaveDir = "editor-save";

	public SaveDirEditor(EnvironmentConfig.NetworkEnvironment environment) : base(environment) { }

	protected override string GetEnvironmentDirectory() {
		return Path.Combine(GetRootDirectory(), EditorSaveDir);
	}

}
