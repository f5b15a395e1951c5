// Stand-in for the AWS SDK's Kinesis Firehose request and response model (AWSSDK.KinesisFirehose is not served).
using System.Collections.Generic;
using System.IO;
using Amazon.Runtime;

namespace Amazon.KinesisFirehose.Model
{
    public class Record
    {
        public MemoryStream Data { get; set; }
    }

    public class PutRecordBatchRequest : AmazonWebServiceRequest
    {
        public string DeliveryStreamName { get; set; }

        public List<Record> Records { get; set; } = new List<Record>();
    }

    public class PutRecordBatchResponse : AmazonWebServiceResponse
    {
    }
}
