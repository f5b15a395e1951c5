/*
 * Stores byte payloads as separate files in one directory, each named by a fresh GUID with a
 * .cache extension, and later hands them back as entries to read and delete. No index is kept in
 * memory. Every lookup rescans the directory, so the disk is the only shared state, and files
 * written by other instances using the same path are seen too. Callers take the next entry, read
 * it with GetContents, then pass it to RemoveFromCache; until then the file stays on disk and can
 * be returned again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LansaLix.Logging;
using UnityEngine;

namespace LansaLix
{
    public class FileCache
    {
        string CachePath { get; }
        
        /// <summary>
        /// Creates the directory up front, including any missing parent directories, so later
        /// writes have somewhere to go.
        /// </summary>
        public FileCache(string pathToStoreFiles)
        {
            CachePath = pathToStoreFiles;
            if (!Directory.Exists(pathToStoreFiles))
            {
                Directory.CreateDirectory(pathToStoreFiles);
            }
        }
        
        /// <summary>
        /// A new GUID is drawn on every call, so identical payloads become separate entries and are
        /// never merged.
        /// </summary>
        public void AddDataToCache(byte[] payload)
        {
            var guid = Guid.NewGuid(); 
            File.WriteAllBytes(Path.Combine(CachePath, $"{guid}.cache"), payload);
        }
        
        
        /// <summary>
        /// A null entry, such as the result of an empty lookup, is ignored.
        /// </summary>
        public void RemoveFromCache(FileCacheEntry cacheEntry)
        {
            if (cacheEntry != null)
            {
                File.Delete(cacheEntry.Path);
            }
        }

        /// <summary>
        /// The first file in enumeration order is returned. Because names are random GUIDs, this is
        /// not the order in which payloads were added. Returns null when the directory is empty or
        /// the scan failed.
        /// </summary>
        public FileCacheEntry GetNextCacheEntryToProcess()
        {
            var cacheFilesOnDisk = DiscoverFilesInCache(CachePath);
            if (cacheFilesOnDisk.Count > 0)
            {
                return cacheFilesOnDisk[0];
            }

            return null;
        }

        /// <summary>
        /// Rescans the directory on every read, so the count can change between calls.
        /// </summary>
        public int NumFilesInCache
        {
            get
            {
                return DiscoverFilesInCache(CachePath).Count;
            }
        }
        
        /// <summary>
        /// Files whose name is not a valid GUID are skipped. A scan error is logged and whatever
        /// was collected before it is returned, so a failure looks like a smaller or empty cache.
        /// </summary>
        static List<FileCacheEntry> DiscoverFilesInCache(string pathToExamine)
        {
            var filesFound = new List<FileCacheEntry>();
            try
            {
                var pathsFound = Directory.EnumerateFiles(pathToExamine, "*.cache");
                foreach (var path in pathsFound)
                {
                    var fileNameAsGuid = Path.GetFileNameWithoutExtension(path);
                    if (Guid.TryParse(fileNameAsGuid, out var pathGuid))
                    {
                        filesFound.Add(new FileCacheEntry(pathGuid, path));
                    } 
                }
            }
            catch (Exception e)
            {
                Log.Warning(LogGroups.Engine, $"Exception encountered in {nameof(DiscoverFilesInCache)}: {e}");
            }

            return filesFound;
        }
    }

    public class FileCacheEntry
    {
        public Guid Guid { get; }
        public string Path { get; }

        public FileCacheEntry(Guid guid, string path)
        {
            Guid = guid;
            Path = path;
        }
        
        /// <summary>
        /// Reads the whole file on each call. This throws if the file has already been removed.
        /// </summary>
        public byte[] GetContents()
        {
            return File.ReadAllBytes(Path);
        }
    }
}
