/*
 * Implements the save-data file system interface with no storage behind it. Every operation
 * returns an already-completed task without touching disk. Existence checks always report true,
 * and reads return empty text or an empty byte array, so callers see every path as present but
 * empty. Writes, copies, moves and deletes are discarded.
 */
using System;
using System.Threading.Tasks;

namespace LansaLix
{
    public class SaveDataFileSystemStub : ISaveDataFileSystem
    {
        public void ClearWriteCache()
        {
        }
        
        public Task FlushWriteCache()
        {
            return Task.CompletedTask;    
        }

        public Task DirectoryCreate(string path)
        {
            return Task.CompletedTask;
        }

        public Task DirectoryDelete(string path, bool recursive)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Always true, so code that creates a missing directory never reaches that step.
        /// </summary>
        public Task<bool> DirectoryExists(string path)
        {
            return Task.FromResult(true);
        }

        public Task FileCopy(string fromPath, string toPath, bool overwrite = false)
        {
            return Task.CompletedTask;
        }

        public Task FileCreateEmpty(string path, int reserveSize = 0)
        {
            return Task.CompletedTask;
        }

        public Task FileDelete(string path)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Always true even for paths never written, so callers go on to read and get empty
        /// content.
        /// </summary>
        public Task<bool> FileExists(string path)
        {
            return Task.FromResult(true);
        }

        public Task FileMove(string fromPath, string toPath)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns empty text rather than null, so callers that parse the result must handle empty
        /// input.
        /// </summary>
        public Task<string> ReadAllText(string path)
        {
            return Task.FromResult(string.Empty);
        }
        
        public Task<byte[]> GetFileBytes(string path)
        {
            return Task.FromResult(Array.Empty<byte>());
        }

        public Task WriteAllText(string path, string textToWrite)
        {
            return Task.CompletedTask;
        }

        public Task WriteAllTextWithBackup(string path, string textToWrite)
        {
            return Task.CompletedTask;
        }
        
        /// <summary>
        /// Routes through WriteAllTextWithBackup, which also does nothing.
        /// </summary>
        public Task WriteAllTextWithCacheAndBackup(string path, string textToWrite)
        {
            return WriteAllTextWithBackup(path, textToWrite);
        }
    }
}
