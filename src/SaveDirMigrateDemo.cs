/// <summary>
/// Mirrors another ISaveDir under a root made by appending "-Demo" to the wrapped root, so callers
/// can look for data in a parallel demo tree. Both roots are read once in the constructor. Each
/// directory getter asks the wrapped object, then FixupPath swaps a leading game root for the demo
/// root. For example, root /data gives /data-Demo, and /data/saves becomes /data-Demo/saves, while
/// a path not starting with the game root comes back unchanged. Environment is forwarded as is, and
/// GetMigrateDemoSaveDir returns null, so no further mirror is chained.
/// </summary>
public sealed class SaveDirMigrateDemo : ISaveDir {

	private ISaveDir gameSaveDir;

	private string gameRootPath;
	private string demoRootPath;

	public SaveDirMigrateDemo(ISaveDir setGameSaveDir) {
		gameSaveDir = setGameSaveDir;

		gameRootPath = setGameSaveDir.GetRootDirectory();
		demoRootPath = CreateDemoRootPath(gameRootPath);
	}

	public string GetRootDirectory() {
		return demoRootPath;
	}

	public string GetTempDirectory() {
		return FixupPath(gameSaveDir.GetTempDirectory());
	}

	public string GetGameSaveDirectory() {
		return FixupPath(gameSaveDir.GetGameSaveDirectory());
	}

	public string GetRunHistoryDirectory() {
		return FixupPath(gameSaveDir.GetRunHistoryDirectory());
	}

	public string GetRunHistoryBackupDirectory() {
		return FixupPath(gameSaveDir.GetRunHistoryBackupDirectory());
	}

	public string GetArchivedRunsDirectory() {
		return FixupPath(gameSaveDir.GetArchivedRunsDirectory());
	}

	public string GetPreferencesDirectory() {
		return FixupPath(gameSaveDir.GetPreferencesDirectory());
	}

	public string GetPreferencesLocalDirectory() {
		return FixupPath(gameSaveDir.GetPreferencesLocalDirectory());
	}

	public string GetFileCacheDirectory() {
		return FixupPath(gameSaveDir.GetFileCacheDirectory());
	}

	public string GetMetagameSaveDirectory() {
		return FixupPath(gameSaveDir.GetMetagameSaveDirectory());
	}

	public string GetUserIdFileDirectory() {
		return FixupPath(gameSaveDir.GetUserIdFileDirectory());
	}

	public EnvironmentConfig.NetworkEnvironment GetEnvironment() {
		return gameSaveDir.GetEnvironment();
	}

	public ISaveDir GetMigrateDemoSaveDir() {
		return null;
	}

	private static string CreateDemoRootPath(string gameRootPath) {
		return gameRootPath + "-Demo";
	}

	private string FixupPath(string filePath) {
		if (filePath.StartsWith(this.gameRootPath)) {
			filePath = this.demoRootPath + filePath.Substring(this.gameRootPath.Length);
		}
		return filePath;
	}

}
