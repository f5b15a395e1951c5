
/*
 * Static shortcuts that reach the save file system and the save directory through AppManager's
 * platform services.
 */
namespace LansaLix
{
    public static class Platform
    {
        public static ISaveDataFileSystem SaveDataIO { get => AppManager.PlatformServices.SaveDataFileSystem; }
        public static ISaveDir SaveDir { get => AppManager.PlatformServices.SaveDir; }
    }
}
