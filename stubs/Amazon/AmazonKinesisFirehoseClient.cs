// Stand-in for the AWS SDK's Kinesis Firehose client (AWSSDK.KinesisFirehose is not served) and the delivery streams behind it: each batch is checked as the service checks it, and its records are kept, one a line, in a file per delivery stream on this machine (firehose/STREAM.jsonl under the engine's persistent data folder).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Amazon.KinesisFirehose.Model;
using Amazon.Runtime;

namespace Amazon.KinesisFirehose
{
    public class AmazonKinesisFirehoseClient : IDisposable
    {
        /// <summary>The service's limits on one PutRecordBatch call.</summary>
        const int MaxRecords = 500, MaxRecordBytes = 1000 * 1024, MaxBatchBytes = 4 * 1024 * 1024;

        static readonly object s_gate = new object();

        public AmazonKinesisFirehoseClient(string awsAccessKeyId, string awsSecretAccessKey, string awsSessionToken, RegionEndpoint region)
        {
        }

        /// <summary>The folder of the delivery streams' files.</summary>
        static string StreamsFolder => Path.Combine(UnityEngine.Application.persistentDataPath, "firehose");

        public Task<PutRecordBatchResponse> PutRecordBatchAsync(PutRecordBatchRequest request, CancellationToken cancellationToken = default)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            cancellationToken.ThrowIfCancellationRequested();
            byte[][] records = request.Records.Select(record => record.Data?.ToArray() ?? new byte[0]).ToArray();
            if (string.IsNullOrEmpty(request.DeliveryStreamName) || records.Length == 0 || records.Length > MaxRecords
                || records.Any(record => record.Length == 0 || record.Length > MaxRecordBytes) || records.Sum(record => record.Length) > MaxBatchBytes)
            {
                return Task.FromException<PutRecordBatchResponse>(new AmazonServiceException("The batch for delivery stream '" + request.DeliveryStreamName + "' is not one the service takes.")
                {
                    StatusCode = HttpStatusCode.BadRequest,
                    ErrorCode = "InvalidArgumentException",
                });
            }
            lock (s_gate)
            {
                Directory.CreateDirectory(StreamsFolder);
                File.AppendAllText(Path.Combine(StreamsFolder, request.DeliveryStreamName + ".jsonl"),
                    string.Concat(records.Select(record => Encoding.UTF8.GetString(record).TrimEnd('\n') + "\n")));
            }
            return Task.FromResult(new PutRecordBatchResponse { HttpStatusCode = HttpStatusCode.OK });
        }

        public void Dispose()
        {
        }
    }
}
