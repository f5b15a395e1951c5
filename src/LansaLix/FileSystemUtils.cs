using System.IO;

namespace LansaLix
{
    public static class FileSystemUtils
    {
        /// <summary>
        /// Keeps the file being replaced as path + ".backup", which the save loaders fall back to,
        /// then writes the new text. The first write of a file leaves no backup.
        /// </summary>
        public static void WriteAllTextWithBackup(string path, string textToWrite)
        {
            if (File.Exists(path))
                File.Copy(path, path + ".backup", true);
            File.WriteAllText(path, textToWrite);
        }
    }
}
