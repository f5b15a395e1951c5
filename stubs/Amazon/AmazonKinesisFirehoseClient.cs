// Stand-in for the AWS SDK's Kinesis Firehose client (AWSSDK.KinesisFirehose is not served): nothing is sent, and every request fails as an unreachable service does.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Amazon.KinesisFirehose.Model;

namespace Amazon.KinesisFirehose
{
    public class AmazonKinesisFirehoseClient : IDisposable
    {
        private readonly RegionEndpoint region;

        public AmazonKinesisFirehoseClient(string awsAccessKeyId, string awsSecretAccessKey, string awsSessionToken, RegionEndpoint region)
        {
            this.region = region;
        }

        public Task<PutRecordBatchResponse> PutRecordBatchAsync(PutRecordBatchRequest request, CancellationToken cancellationToken = default)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromException<PutRecordBatchResponse>(
                new HttpRequestException($"The Kinesis Firehose service of region {region?.SystemName} could not be reached."));
        }

        public void Dispose()
        {
        }
    }
}
