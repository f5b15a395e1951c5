/*
 * Collects log lines flagged Essential or Summary so they can be written ahead of the main log.
 * LogFileSummary keeps message strings: the first 30 essential ones, and summary ones in a
 * circular buffer. CreateString renders them under section headers. LogFileSummaryFixedSize keeps
 * the same two sections as bytes in fixed-size buffers; callers size a destination array with
 * GetNumBytes, then Write copies headers and sections into it. Both classes guard their state with
 * a private lock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LansaLix.CircularBuffer;
using UnityEngine;

namespace LansaLix.Logging
{
    public sealed class LogFileSummary
    {
        /// <summary>
        /// Fixed slots for the first MaxNumEssential essential messages; later ones are counted but
        /// not stored.
        /// </summary>
        private string[] essentialEntries = new string[MaxNumEssential];
        private CircularBuffer<string> summaryEntries = new CircularBuffer<string>(MaxNumSummary);
        private StringBuilder sb = new StringBuilder(1024*4);
        
        /// <summary>
        /// These counters keep growing past the buffer limits, so CreateString can report how many
        /// entries were written in total.
        /// </summary>
        private int numEssentialEntriesWritten;
        private int numSummaryEntriesWritten;
		
        private readonly object threadLock = new object();
        const int MaxNumEssential = 30;
        const int MaxNumSummary = 500;
		
        public void Add(string message, LogOptions options)
        {
            lock (this.threadLock)
            {
                // Essential is checked first, so a message with both flags is stored only as
                // essential; a message with neither flag is ignored.
                if ((options & LogOptions.Essential) != 0)
                {
                    if (this.numEssentialEntriesWritten < this.essentialEntries.Length)
                        this.essentialEntries[this.numEssentialEntriesWritten] = message;
                    // Counted even when the array is full: the 31st message is discarded, but the
                    // count becomes 31.
                    ++this.numEssentialEntriesWritten;
                }
                else if ((options & LogOptions.Summary) != 0)
                {
                    this.summaryEntries.PushBack(message);
                    ++this.numSummaryEntriesWritten;
                }
            }
        }
		
        public string CreateString(bool essential=true, bool summary=true)
        {
            lock (this.threadLock)
            {
                // The builder is shared across calls, so it is cleared and filled inside the lock.
                this.sb.Clear();

                if (essential)
                {
                    this.sb.AppendLine(">>>> Essential:");
                    int numEssentialEntries = Mathf.Min(this.numEssentialEntriesWritten, MaxNumEssential);
                    for (int i = 0; i < numEssentialEntries; ++i)
                        this.sb.AppendLine(this.essentialEntries[i]);
                    // With 45 essential messages written, 30 are printed, followed by "(First 30
                    // of 45 Essential logs)".
                    if (numEssentialEntries < this.numEssentialEntriesWritten)
                        this.sb.AppendLine($"(First {numEssentialEntries} of {this.numEssentialEntriesWritten} Essential logs)");
                }
				
                if (summary)
                {
                    this.sb.AppendLine(">>>> Summary:");
                    int numSummaryEntries = Mathf.Min(this.numSummaryEntriesWritten, MaxNumSummary);
                    for (int i = 0; i < numSummaryEntries; ++i)
                        this.sb.AppendLine(this.summaryEntries[i]);
                    if (numSummaryEntries < this.numSummaryEntriesWritten)
                        this.sb.AppendLine($"(Last {numSummaryEntries} of {this.numSummaryEntriesWritten} Summary logs)");
                }

                // The Log header is appended even when both sections are skipped.
                this.sb.AppendLine(">>>> Log:");

                return this.sb.ToString();
            }
        }


    }
    
    // This class maintains a summary which is written to log file on close. The size of the summary information kept in this file doesn't change no matter how many logs are written in the log file. This is achieved by trimming the earliest summary information when its size exceeds the pre-determined buffer size.
    // This class doesn't need to know about the underlying log file. It simply adds extra section in the log.
    // This class also needs to be thread safe.
    // The order of summary information in the log file is as follows.
    //		Essential
    //		Summary
    //		Log

    public sealed class LogFileSummaryFixedSize
    {
        private CircularBufferBytes essentialSection;
        private CircularBufferBytes summarySection;
        private byte[] essentialHeaderBytes;
        private byte[] summaryHeaderBytes;
        private byte[] logHeaderBytes;

        private readonly object threadLock = new object();
        
        public LogFileSummaryFixedSize(int essentialBufferSize, int summaryBufferSize)
        {
            // Headers are encoded once here, with the buffer sizes written into their text.
            this.essentialHeaderBytes = Encoding.UTF8.GetBytes($">>>> Essential: (the first {essentialBufferSize} bytes of essential logs){Environment.NewLine}");
            this.summaryHeaderBytes = Encoding.UTF8.GetBytes($">>>> Summary: (the last {summaryBufferSize} bytes of summary logs){Environment.NewLine}");
            this.logHeaderBytes = Encoding.UTF8.GetBytes(Environment.NewLine + ">>>> Log:" + Environment.NewLine);

            this.essentialSection = new CircularBufferBytes(essentialBufferSize);
            this.summarySection = new CircularBufferBytes(summaryBufferSize);
        }

        public void Clear()
        {
            lock (this.threadLock)
            {
                // Only the stored lines are dropped; the headers stay, so GetNumBytes still counts
                // them afterwards.
                this.essentialSection.Clear(false);
                this.summarySection.Clear(false);
            }
        }

        public void Add(byte[] logLineBytes, LogOptions options)
        {
            lock (this.threadLock)
            {
                // As in LogFileSummary, a line with both flags never reaches the summary section,
                // and a line with neither flag is ignored.
                if ((options & LogOptions.Essential) != 0)
                {
                    // An essential line is stored only if it fits whole, so the section keeps
                    // early lines. With capacity 100 and 90 used, a 20-byte line is skipped, but a
                    // later 8-byte line still goes in.
                    if (this.essentialSection.Size + logLineBytes.Length <= this.essentialSection.Capacity)
                        this.essentialSection.Append(logLineBytes);
                }
                else if ((options & LogOptions.Summary) != 0)
                    this.summarySection.Append(logLineBytes);
            }
        }
        
        /// <summary>
        /// Always counts all three headers, even when the sections are empty. Headers of 60, 55 and
        /// 12 bytes with 40 essential and 200 summary bytes give 367.
        /// </summary>
        public int GetNumBytes() => this.essentialHeaderBytes.Length + this.summaryHeaderBytes.Length + this.logHeaderBytes.Length + this.essentialSection.Size + this.summarySection.Size;
        
        public int Write(byte[] destBytes, int destIndex)
        {
            lock (this.threadLock)
            {
                int numBytesAdded = 0;
                // The order is essential header, essential bytes, summary header, summary bytes,
                // then the Log header, matching the pieces GetNumBytes counts. The return value is
                // the sum of the counts the copy calls report.
                numBytesAdded += CoreUtil.ArrayCopySafe(this.essentialHeaderBytes, 0, destBytes, destIndex + numBytesAdded, this.essentialHeaderBytes.Length);
                numBytesAdded += this.essentialSection.CopyTo(destBytes, destIndex + numBytesAdded, this.essentialSection.Size);
                numBytesAdded += CoreUtil.ArrayCopySafe(this.summaryHeaderBytes, 0, destBytes, destIndex + numBytesAdded, this.summaryHeaderBytes.Length);
                numBytesAdded += this.summarySection.CopyTo(destBytes, destIndex + numBytesAdded, this.summarySection.Size);
                numBytesAdded += CoreUtil.ArrayCopySafe(this.logHeaderBytes, 0, destBytes, destIndex + numBytesAdded, this.logHeaderBytes.Length);

                return numBytesAdded;
            }
        }

    }
}
