/*
 * Holds the result of reading a log file: either its bytes, possibly zipped, or an error message.
 * A failed result keeps an empty byte array rather than null. HasError depends only on ErrorMsg
 * being non-empty, so an error built with an empty message reads as success.
 */
using LansaLix;
using System;
using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace LansaLix.Logging
{
    public sealed class LogFileBytes
    {
        public string FilePath { get; private set; }
        public bool IsZipped { get; private set; }
        public byte[] Bytes { get; private set; }
        public string ErrorMsg { get; private set; }
        public bool HasError => !string.IsNullOrEmpty(this.ErrorMsg);

        public LogFileBytes(string filePath, bool isZipped, byte[] bytes)
        {
            this.FilePath = filePath;
            this.IsZipped = isZipped;
            this.Bytes = bytes;
            this.ErrorMsg = "";
        }
        
        public LogFileBytes(string filePath, string errorMsg)
        {
            this.FilePath = filePath;
            this.IsZipped = false;
            this.Bytes = Array.Empty<byte>();
            this.ErrorMsg = errorMsg;
        }
    }
}
