/// <summary>
/// Supplies the path of each save-related directory as a string, along with the network environment
/// and a second ISaveDir used for migrating demo saves.
/// </summary>
public interface ISaveDir
{
    string GetRootDirectory();
    string GetTempDirectory();
    string GetGameSaveDirectory();
    string GetRunHistoryDirectory();
    string GetRunHistoryBackupDirectory();
    string GetArchivedRunsDirectory();
    string GetPreferencesDirectory();
    string GetPreferencesLocalDirectory();
    string GetFileCacheDirectory();
    string GetMetagameSaveDirectory();
    string GetUserIdFileDirectory();

    EnvironmentConfig.NetworkEnvironment GetEnvironment();

    ISaveDir GetMigrateDemoSaveDir();
}
