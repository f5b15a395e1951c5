/*
 * Builds the save folder paths from Unity's persistent data path and the network environment. Most
 * getters join GetEnvironmentDirectory with a fixed subfolder, so overriding that method or
 * GetRootDirectory moves the whole tree. The temp folder instead comes straight from Unity's
 * temporary cache path. A demo mirror is built once at construction and handed out through
 * GetMigrateDemoSaveDir.
 */
using System.IO;
using UnityEngine;

public class SaveDirStandalone : ISaveDir {

	protected const string InnerSaveDir = "saves";
	protected const string RunHistoryDir = "run-history";
	protected const string RunHistoryBackupDir = "backup";

	protected const string ArchivedRunsDir = "saves-old";
	protected const string FileCacheDir = "cache";

	protected readonly EnvironmentConfig.NetworkEnvironment environment;

	protected readonly ISaveDir migrateDemoSaveDir;

	public SaveDirStandalone(EnvironmentConfig.NetworkEnvironment environment) {
		this.environment = environment;

		// Runs after environment is set, and the mirror reads GetRootDirectory from this object
		// while it is still being constructed.
		this.migrateDemoSaveDir = CreateMigrateDemoSaveDir();
	}

	protected virtual string GetEnvironmentDirectory() {
		if (environment == EnvironmentConfig.NetworkEnvironment.Production) {
			return GetRootDirectory();
		}
		// Each non-production environment gets its own lower-cased subfolder, so a value named
		// Beta would give root/beta-save.
		var subDir = environment.ToString().ToLower() + "-save";
		return Path.Combine(GetRootDirectory(), subDir);
	}

	protected virtual SaveDirMigrateDemo CreateMigrateDemoSaveDir() {
		// Demo builds get no mirror, so GetMigrateDemoSaveDir returns null there.
		if (CoreUtil.IsDemoBuild()) {
			return null;
		}
		return new SaveDirMigrateDemo(this);
	}

	public virtual string GetRootDirectory() {
		return Application.persistentDataPath;
	}

	public virtual string GetTempDirectory() {
		return Application.temporaryCachePath;
	}

	public virtual string GetGameSaveDirectory() {
		return Path.Combine(GetEnvironmentDirectory(), InnerSaveDir);
	}

	public virtual string GetRunHistoryDirectory() {
		return Path.Combine(this.GetEnvironmentDirectory(), RunHistoryDir);
	}

	public virtual string GetRunHistoryBackupDirectory() {
		// Nested inside the run-history folder rather than the environment folder, so it follows
		// any override of GetRunHistoryDirectory.
		return Path.Combine(GetRunHistoryDirectory(), RunHistoryBackupDir);
	}

	public virtual string GetArchivedRunsDirectory() {
		return Path.Combine(GetEnvironmentDirectory(), ArchivedRunsDir);
	}

	public virtual string GetPreferencesDirectory() {
		return GetEnvironmentDirectory();
	}

	public virtual string GetPreferencesLocalDirectory() {
		return GetEnvironmentDirectory();
	}

	public virtual string GetFileCacheDirectory() {
		return Path.Combine(GetEnvironmentDirectory(), FileCacheDir);
	}

	public virtual string GetMetagameSaveDirectory() {
		return GetEnvironmentDirectory();
	}

	public virtual string GetUserIdFileDirectory() {
		return GetEnvironmentDirectory();
	}

	public EnvironmentConfig.NetworkEnvironment GetEnvironment() {
		return this.environment;
	}

	public ISaveDir GetMigrateDemoSaveDir() {
		return this.migrateDemoSaveDir;
	}

}
