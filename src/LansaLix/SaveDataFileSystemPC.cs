/*
 * Implements the save-data file system interface for desktop by calling System.IO synchronously
 * and wrapping each result in a task that is already complete. Most operations first check,
 * through the platform services, that a player ID is set, then pass the file name to LogDebug,
 * whose body is empty. The write-cache members do nothing, and the cached write goes straight to
 * the backup write. Because no method is async, System.IO exceptions are thrown directly from the
 * call instead of being stored in the returned task.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using LansaLix.Logging;
using UnityEngine;

namespace LansaLix
{
    public class SaveDataFileSystemPC : ISaveDataFileSystem
    {
        /// <summary>
        /// Writes go straight to disk, so there is no buffer to clear.
        /// </summary>
        public void ClearWriteCache()
        {
        }
        
        public Task FlushWriteCache()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// These operations are virtual so a subclass can wrap the base behaviour, for example to
        /// add latency.
        /// </summary>
        public virtual Task DirectoryCreate(string path)
        {
            AssertHasPlayerID();
            // Only the file name is passed to the log message, not the full path.
            LogDebug($"DirectoryCreate {Path.GetFileName(path)}");
            Directory.CreateDirectory(path);
            return Task.CompletedTask;
        }

        public virtual Task FileCopy(string fromPath, string toPath, bool overwrite = false)
        {
            AssertHasPlayerID();
            LogDebug($"FileCopy {Path.GetFileName(toPath)}");
            // With overwrite false, File.Copy throws if the destination already exists.
            File.Copy(fromPath, toPath, overwrite);
            return Task.CompletedTask;
        }

        public virtual Task FileMove(string fromPath, string toPath)
        {
            AssertHasPlayerID();
            LogDebug($"FileMove {Path.GetFileName(toPath)}");
            // File.Move throws if the destination already exists. There is no overwrite option
            // here.
            File.Move(fromPath, toPath);
            return Task.CompletedTask;
        }

        public virtual Task FileDelete(string path)
        {
            AssertHasPlayerID();
            LogDebug($"FileDelete {Path.GetFileName(path)}");
            File.Delete(path);
            return Task.CompletedTask;
        }

        public virtual Task<bool> FileExists(string path)
        {
            AssertHasPlayerID();
            LogDebug($"FileExists {Path.GetFileName(path)}");
            return Task.FromResult(File.Exists(path));
        }

        public virtual Task<string> ReadAllText(string path)
        {
            AssertHasPlayerID();
            LogDebug($"ReadAllText {Path.GetFileName(path)}");
            return Task.FromResult(File.ReadAllText(path));
        }

        /// <summary>
        /// FileShare.Read lets other readers open the file at the same time but blocks writers
        /// while the copy runs. The whole file is copied into memory, and the array is taken before
        /// the streams are disposed.
        /// </summary>
        public virtual Task<byte[]> GetFileBytes(string path)
        {
            AssertHasPlayerID();
            LogDebug($"GetFileBytes {Path.GetFileName(path)}");
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    using (MemoryStream mstream = new MemoryStream())
                    {
                        reader.BaseStream.CopyTo(mstream);
                        return Task.FromResult(mstream.ToArray());
                    }
                }
            }
        }

        public virtual Task WriteAllText(string path, string textToWrite)
        {
            AssertHasPlayerID();
            LogDebug($"WriteAllText {Path.GetFileName(path)}");
            File.WriteAllText(path, textToWrite);
            return Task.CompletedTask;
        }

        public virtual Task WriteAllTextWithBackup(string path, string textToWrite)
        {
            AssertHasPlayerID();
            LogDebug($"WriteAllTextWithBackup {Path.GetFileName(path)}");
            FileSystemUtils.WriteAllTextWithBackup(path, textToWrite);
            return Task.CompletedTask;
        }
        
        /// <summary>
        /// This class has no separate write cache. The call goes through the virtual
        /// WriteAllTextWithBackup, so an override of that method also applies here.
        /// </summary>
        public Task WriteAllTextWithCacheAndBackup(string path, string textToWrite)
        {
            return WriteAllTextWithBackup(path, textToWrite);
        }

        public virtual Task<bool> DirectoryExists(string path)
        {
            AssertHasPlayerID();
            LogDebug($"DirectoryExists {Path.GetFileName(path)}");
            return Task.FromResult(Directory.Exists(path));
        }

        public virtual Task DirectoryDelete(string path, bool recursive)
        {
            AssertHasPlayerID();
            LogDebug($"DirectoryDelete {Path.GetFileName(path)}");
            Directory.Delete(path, recursive);
            return Task.CompletedTask;
        }

        /// <summary>
        /// reserveSize is ignored. File.Create truncates an existing file to zero length, and Close
        /// releases the handle at once so the file can be opened again.
        /// </summary>
        public virtual Task FileCreateEmpty(string path, int reserveSize = 0)
        {
            AssertHasPlayerID();
            LogDebug($"FileCreateEmpty {Path.GetFileName(path)}");
            File.Create(path).Close();
            return Task.CompletedTask;
        }
        
        /// <summary>
        /// Logs an assertion with this message when the platform services report that no player ID
        /// is set.
        /// </summary>
        private void AssertHasPlayerID()
        {
            Log.Assert(AppManager.PlatformServices.HasPlayerID(), LogGroups.Engine, "Accessing file system before player ID is set");
        }
        
        private void LogDebug(string msg)
        {
        }
    }
}
