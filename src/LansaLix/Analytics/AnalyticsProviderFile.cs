/*
 * Appends tracked events to a local text file, one JSON object per line.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace LansaLix.Analytics
{
    public class AnalyticsProviderFile : IAnalyticsProvider {

        public string GetAnalyticsFilePath() {
            return filePath;
        }

        private string filePath;
        private StreamWriter fileWriter;

        public AnalyticsProviderFile(string incomingFilePath) {
            filePath = Path.GetFullPath(incomingFilePath);

            // Creates any missing parent folders so the writer can open the file.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));

            // Opens in append mode with AutoFlush on, so each WriteLine reaches the file at once
            // and a reused path keeps its earlier lines.
            fileWriter = new StreamWriter(filePath, true);
            fileWriter.AutoFlush = true;
        }

        public Task Flush(List<IAnalyticsEvent> analyticsEvents) {
            foreach (var analyticsEvent in analyticsEvents) {
                fileWriter.WriteLine(JsonUtility.ToJson(analyticsEvent));
            }
            // Writing is synchronous, so the returned task is already complete.
            return Task.CompletedTask;
        }

        public void Close() {
            fileWriter.Close();
        }
    }
}
