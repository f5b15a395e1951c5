/*
 * Sends tracked events to an Amazon Kinesis Data Firehose delivery stream in us-west-2, one JSON
 * record per event, in a single PutRecordBatch call per flush.
 */
using Amazon;
using Amazon.KinesisFirehose;
using Amazon.KinesisFirehose.Model;
using LansaLix.Logging;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace LansaLix.Analytics
{
    public class AnalyticsProviderAmazonFirehose : IAnalyticsProvider {

        private AmazonKinesisFirehoseClient client;
        private string deliveryStreamName;

        public AnalyticsProviderAmazonFirehose(string accessKey,
                                               string secretKey,
                                               string sessionToken,
                                               string deliveryStream)
        {
            // Uses the temporary credentials passed in by the caller; the region is fixed.
            client = new AmazonKinesisFirehoseClient(accessKey,
                                                     secretKey,
                                                     sessionToken,
                                                     RegionEndpoint.USWest2);
            deliveryStreamName = deliveryStream;
        }

        public async Task Flush(List<IAnalyticsEvent> analyticsEvents) {
            // An empty batch sends no request.
            if (analyticsEvents.Count == 0) {
                return;
            }

            var request = new PutRecordBatchRequest();
            request.DeliveryStreamName = deliveryStreamName;
            request.Records = new List<Record>();
            foreach(var analyticsEvent in analyticsEvents) {
                // Each record is the event's JsonUtility JSON, encoded as UTF-8.
                request.Records.Add(new Record {
                    Data = new MemoryStream(Encoding.UTF8.GetBytes(JsonUtility.ToJson(analyticsEvent)))
                });
            }

            // The token can never be cancelled, so the call runs until the SDK completes or
            // throws; a throw propagates to AnalyticsSystem.Flush, which logs it.
            var response = await client.PutRecordBatchAsync(request, new CancellationToken());
            // A non-OK status is only logged; the events are not retried, since AnalyticsSystem
            // has already removed them.
            if (response.HttpStatusCode != System.Net.HttpStatusCode.OK) {
                Log.Info(LogGroups.Analytics, $"Failed sending analytics with HTTP status {response.HttpStatusCode}");
            }
        }

        public void Close() {
            client?.Dispose();
        }
    }
}
