/*
 * Wraps most of the PC file system operations so their tasks complete only after a fixed pause,
 * letting callers be exercised with file access that finishes later than it was requested. Each
 * override runs the base operation at once on the calling thread and only then waits, so the
 * change is already on disk while the task is still pending. FileMove is not overridden and
 * completes at once. The cached write picks up the delay through the overridden backup write.
 */
using System.Threading.Tasks;

namespace LansaLix
{
    public class SaveDataFileSystemPCTestAsync : SaveDataFileSystemPC
    {
        /// <summary>
        /// Existence checks use the short 30 ms pause. Every other overridden operation uses the
        /// 500 ms pause.
        /// </summary>
        private const int DelayMsMaxShort = 30;
        private const int DelayMsMaxLong = 500;
        private const bool RandomizeDelay = false;

        public override Task DirectoryCreate(string path)
        {
            // For operations that return no value, T is Task. The base call's completed task
            // becomes the result, and awaiting the returned task waits only for the pause.
            return Delay(DelayMsMaxLong, () => base.DirectoryCreate(path));
        }

        public override Task FileCopy(string fromPath, string toPath, bool overwrite = false)
        {
            return Delay(DelayMsMaxLong, () => base.FileCopy(fromPath, toPath, overwrite));
        }

        public override Task FileDelete(string path)
        {
            return Delay(DelayMsMaxLong, () => base.FileDelete(path));
        }

        public override Task<bool> FileExists(string path)
        {
            // Result does not block here, because the base method returns a task that has already
            // completed.
            return Delay(DelayMsMaxShort, () => base.FileExists(path).Result);
        }

        public override Task<string> ReadAllText(string path)
        {
            return Delay(DelayMsMaxLong, () => base.ReadAllText(path).Result);
        }
        
        public override Task<byte[]> GetFileBytes(string path)
        {
            return Delay(DelayMsMaxLong, () => base.GetFileBytes(path).Result);
        }

        public override Task WriteAllText(string path, string textToWrite)
        {
            return Delay(DelayMsMaxLong, () => base.WriteAllText(path, textToWrite));
        }

        public override Task WriteAllTextWithBackup(string path, string textToWrite)
        {
            return Delay(DelayMsMaxLong, () => base.WriteAllTextWithBackup(path, textToWrite));
        }

        public override Task<bool> DirectoryExists(string path)
        {
            return Delay(DelayMsMaxShort, () => base.DirectoryExists(path).Result);
        }

        public override Task DirectoryDelete(string path, bool recursive)
        {
            return Delay(DelayMsMaxLong, () => base.DirectoryDelete(path, recursive));
        }

        public override Task FileCreateEmpty(string path, int reserveSize = 0)
        {
            return Delay(DelayMsMaxLong, () => base.FileCreateEmpty(path, reserveSize));
        }
        
        /// <summary>
        /// delayMsMax is used as the exact delay; for example, 500 gives a 500 ms wait. An
        /// exception thrown by fileOp is caught by the async method and stored in the returned task
        /// instead of being thrown to the caller. ConfigureAwait(false) means the code after the
        /// wait does not resume on the captured synchronization context.
        /// </summary>
        private async Task<T> Delay<T>(int delayMsMax, System.Func<T> fileOp)
        {
            var delay = delayMsMax;
            var result = fileOp();
            await Task.Delay(delay).ConfigureAwait(false);
            return result;
        }
    }
}
