using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using LansaLix;
using LansaLix.Loading;
using LansaLix.CircularBuffer;
using UnityEngine;

namespace LansaLix.Logging
{
    // This class keeps log entries in a buffer once an ephemeral log is detected. The oldest entries are dropped while the buffer exceeds its limit, and the buffer is cleared once it no longer holds an ephemeral entry.
    public sealed class LogFileEphemeralEntries
    {
        private ResizeableCircularBuffer<Entry> entries = new ResizeableCircularBuffer<Entry>();
        private int numEphemeral;
        private int numBytes;
        private int curFileIndex;

        private const int MaxBufferSize = 1024 * 100;

        public LogFileEphemeralEntries() {}

        public void SetFileIndex(int fileIndex)
        {
            this.curFileIndex = fileIndex;
        }

        private void ClearBuffer()
        {
            this.entries.Clear(false);
            this.numEphemeral = 0;
            this.numBytes = 0;
        }

        /// <summary>
        /// Nothing is stored until an ephemeral entry arrives; non-ephemeral entries before that,
        /// and calls without a stream, are dropped.
        /// </summary>
        public void Add(string log, LogOptions options, FileStream fileStream)
        {
            if (fileStream == null)
                return;
            if (this.entries.IsEmpty && !options.IsEphemeral())
                return;

            // Records the stream position at the time of the call, together with the current file
            // index.
            this.entries.PushBack(new Entry(log, options, this.curFileIndex, fileStream.Position));
            // numBytes counts string characters, not encoded bytes, so the limit of 1024 * 100 =
            // 102400 is in characters.
            this.numBytes += log.Length;
            if (options.IsEphemeral())
                ++this.numEphemeral;
            
            // Trimming can pop the only ephemeral entry; the check below then empties the buffer.
            while (this.numBytes > MaxBufferSize) 
                this.RemoveOldestEntry();
            
            if (this.numEphemeral == 0)
                this.ClearBuffer();
        }

        private void RemoveOldestEntry()
        {
            if (this.entries.IsEmpty)
                return;
            
            var oldestEntry = this.entries.PopFront();
            if (oldestEntry.options.IsEphemeral())
                --this.numEphemeral;

            this.numBytes -= oldestEntry.log.Length;
        }
        
        public Copy CopyBuffer()
        {
            return new(this);
        }
        
        public struct Entry
        {
            public string log;
	        public LogOptions options;
	        public int fileIndex;
	        public long filePos;
			
            public Entry(string setLog, LogOptions setOptions, int setFileIndex, long setFilePos)
            {
                this.log = setLog;
                this.options = setOptions;
                this.fileIndex = setFileIndex;
                this.filePos = setFilePos;
            }
        };
	
        public sealed class Copy
        {
            public List<Entry> entries;
            public int numBytes;
            
            public Copy(LogFileEphemeralEntries ephemeral)
            {
                // Entries are structs, so the snapshot holds value copies that later Adds don't
                // change.
                this.entries = new List<Entry>(ephemeral.entries);
                this.numBytes = ephemeral.numBytes;
            }
        }
    }

    // Once an ephemeral log is detected, this class starts keeping the logs in a buffer until more non-ephemeral bytes than the buffer size have been written since the last ephemeral log. At this point the existing buffer is cleared.
    // This class doesn't need to know about the underlying log file. It simply adds an extra section in the log, preceded by a header line.
    // This class also needs to be thread safe.
    public sealed class LogFileEphemeralEntriesFixedSize
    {
        private CircularBufferBytes ephemeralLogSection;
        private byte[] headerTextBytes;
        private int numBytesWritten;
        private int numBytesSinceLastEphemeral;

        /// <summary>
        /// Normal lines still in the buffer, oldest first, each with the offset where its line ends
        /// in the ephemeral byte stream.
        /// </summary>
        private Queue<NormalLogPos> normalLogPositions = new Queue<NormalLogPos>(32);
        private readonly object threadLock = new object();

        public LogFileEphemeralEntriesFixedSize(int bufferSize)
        {
            this.headerTextBytes = Encoding.UTF8.GetBytes(Environment.NewLine + "--- Log set to only show recent debug logs.  Recent Debug and Verbose logs start here ---" + Environment.NewLine);
            this.ephemeralLogSection = new CircularBufferBytes(bufferSize);
        }

        public void Clear()
        {
            this.ClearBuffer();
        }

        public void Add(byte[] logLineBytes, LogOptions options, int normalLogPos)
        {
            lock (this.threadLock)
            {
                if (this.ephemeralLogSection.IsEmpty && !options.IsEphemeral())
                    return;

                this.ephemeralLogSection.Append(logLineBytes);
                this.numBytesWritten += logLineBytes.Length;
                // Reset on each ephemeral line, so it counts only the non-ephemeral bytes that
                // followed the last one.
                this.numBytesSinceLastEphemeral = options.IsEphemeral() ? 0 : this.numBytesSinceLastEphemeral + logLineBytes.Length;

                if (!options.IsEphemeral())
                    this.normalLogPositions.Enqueue(new NormalLogPos(normalLogPos, this.numBytesWritten));

                // Bytes already overwritten at the front. With a 100-byte buffer holding 100 bytes
                // after 250 written, this is 150, and positions ending before 150 are dropped.
                int startOfBufferPos = this.numBytesWritten - this.ephemeralLogSection.Size;
                while (this.normalLogPositions.Count > 0 && this.normalLogPositions.Peek().ephemeralLogPos < startOfBufferPos)
                    this.normalLogPositions.Dequeue();

                // The buffer holds at most Size bytes, so once more than that followed the last
                // ephemeral line, none is left and the rest duplicates the normal log.
                if (this.numBytesSinceLastEphemeral > this.ephemeralLogSection.Size)
                    this.ClearBuffer();
            }
        }

        private void ClearBuffer()
        {
            // Called from inside Add's lock; C# locks are reentrant on the same thread.
            lock (this.threadLock)
            {
                this.ephemeralLogSection.Clear(false);
                this.numBytesWritten = 0;
                this.numBytesSinceLastEphemeral = 0;
                this.normalLogPositions.Clear();
            }
        }

        // Return the amount of bytes to clip from any preceding log from the normal log. (useful for minimizing duplicate logs)
        public int GetNumBytesToTrimFromLog(int numNormalBytesWritten)
        {
            // Bytes of normal log written after the oldest normal line still held here, e.g. 5000
            // written and oldest at 4200 gives 800. Never negative.
            lock (this.threadLock)
                return this.ephemeralLogSection.IsEmpty || this.normalLogPositions.Count == 0 ? 0 : Mathf.Max(0, numNormalBytesWritten - this.normalLogPositions.Peek().normalLogPos);
        }

        /// <summary>
        /// Counts the header only when there is content, matching Write.
        /// </summary>
        public int GetNumBytes() => this.ephemeralLogSection.IsEmpty ? 0 : this.ephemeralLogSection.Size + this.headerTextBytes.Length;

        public int Write(byte[] destBytes, int destIndex)
        {
            lock (this.threadLock)
            {
                int numBytesAdded = 0;
                if (!this.ephemeralLogSection.IsEmpty)
                {
                    numBytesAdded += CoreUtil.ArrayCopySafe(this.headerTextBytes, 0, destBytes, destIndex + numBytesAdded, this.headerTextBytes.Length);
                    numBytesAdded += this.ephemeralLogSection.CopyTo(destBytes, destIndex + numBytesAdded, this.ephemeralLogSection.Size);
                }

                return numBytesAdded;
            }
        }

        public struct NormalLogPos
        {
            public int normalLogPos;
            public int ephemeralLogPos;

            public NormalLogPos(int normalLogPos, int ephemeralLogPos)
            {
                this.normalLogPos = normalLogPos;
                this.ephemeralLogPos = ephemeralLogPos;
            }
        }
    }
}
