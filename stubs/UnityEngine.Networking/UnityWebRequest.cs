// Stand-in for the Unity engine's web requests (UnityEngine.Networking.UnityWebRequest): sent over .NET's HttpClient to whatever URL the caller gives; its operation completes on the frame loop.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
        }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";

        static readonly HttpClient s_client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        readonly List<KeyValuePair<string, string>> m_headers = new List<KeyValuePair<string, string>>();
        readonly CancellationTokenSource m_cancel = new CancellationTokenSource();
        volatile bool m_isDone;
        bool m_sent;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }
        public Uri uri => Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out Uri parsed) ? parsed : null;
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        /// <summary>Seconds before the request is given up; 0 waits for ever.</summary>
        public int timeout { get; set; }
        public bool isDone => m_isDone;
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }

        /// <summary>A POST of the sections as multipart/form-data.</summary>
        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections)
        {
            string boundary = "----StandInBoundary" + Guid.NewGuid().ToString("N");
            var request = new UnityWebRequest(uri, kHttpVerbPOST);
            request.uploadHandler = new UploadHandlerRaw(MultipartForm.Serialize(multipartFormSections, boundary))
            {
                contentType = "multipart/form-data; boundary=" + boundary,
            };
            request.downloadHandler = new DownloadHandlerBuffer();
            return request;
        }

        /// <summary>
        /// Unlike Unity, this never throws once the request has been sent. Headers set after
        /// SendWebRequest may or may not reach the message, because BuildMessage runs on the worker
        /// task.
        /// </summary>
        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("Cannot set a request header with no name");
            m_headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            m_headers.Add(new KeyValuePair<string, string>(name, value ?? ""));
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_sent)
                throw new InvalidOperationException("UnityWebRequest has already been sent; a request can be sent only once");
            m_sent = true;
            var operation = new UnityWebRequestAsyncOperation(this);
            // The request runs on a thread-pool task over one shared HttpClient, not through
            // Unity's own network stack. That client's own timeout is infinite, so only this
            // request's timeout property limits it.
            Task.Run(Send);
            WebRequestRunner.Watch(operation);
            return operation;
        }

        async Task Send()
        {
            try
            {
                using HttpRequestMessage message = BuildMessage();
                using var timeoutCancel = CancellationTokenSource.CreateLinkedTokenSource(m_cancel.Token);
                if (timeout > 0)
                    timeoutCancel.CancelAfter(TimeSpan.FromSeconds(timeout));
                try
                {
                    using HttpResponseMessage response = await s_client.SendAsync(message, timeoutCancel.Token).ConfigureAwait(false);
                    byte[] body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    downloadHandler?.ReceiveData(body);
                    responseCode = (long)response.StatusCode;
                    if (responseCode >= 400)
                    {
                        error = $"HTTP/{response.Version} {responseCode} {response.ReasonPhrase}";
                        result = Result.ProtocolError;
                    }
                    else
                    {
                        result = Result.Success;
                    }
                }
                catch (OperationCanceledException) when (!m_cancel.IsCancellationRequested)
                {
                    Fail("Request timeout");
                }
                catch (OperationCanceledException)
                {
                    Fail("Request aborted");
                }
                catch (HttpRequestException e)
                {
                    Fail("Cannot connect to destination host: " + (e.InnerException?.Message ?? e.Message));
                }
            }
            catch (Exception e)
            {
                Fail(e is UriFormatException || e is InvalidOperationException ? "Malformed URL: " + url : e.Message);
            }
            finally
            {
                // Set on the worker thread as soon as the reply or failure is in, after result,
                // responseCode and error. Unity changes these on the main thread; here isDone can
                // turn true up to a frame before WebRequestRunner.Update completes the operation.
                m_isDone = true;
            }
        }

        void Fail(string message)
        {
            responseCode = 0;
            error = message;
            result = Result.ConnectionError;
        }

        HttpRequestMessage BuildMessage()
        {
            var message = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), new Uri(url, UriKind.Absolute));
            if (uploadHandler != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.data ?? Array.Empty<byte>());
                message.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType ?? "application/octet-stream");
            }
            foreach (KeyValuePair<string, string> header in m_headers)
            {
                if (message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    continue;
                if (message.Content != null)
                {
                    message.Content.Headers.Remove(header.Key);
                    message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            return message;
        }

        public void Dispose()
        {
            if (!m_isDone)
                m_cancel.Cancel();
            if (disposeDownloadHandlerOnDispose)
                downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose)
                uploadHandler?.Dispose();
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        internal UnityWebRequest webRequest { get; }
    }

    /// <summary>Completes each sent request's operation on the first frame after its reply is in.</summary>
    internal sealed class WebRequestRunner : MonoBehaviour
    {
        static WebRequestRunner s_instance;
        readonly List<UnityWebRequestAsyncOperation> m_watched = new List<UnityWebRequestAsyncOperation>();

        internal static void Watch(UnityWebRequestAsyncOperation operation)
        {
            if (s_instance == null)
            {
                var go = new GameObject("[UnityWebRequest]");
                go.hideFlags = HideFlags.HideAndDontSave;
                DontDestroyOnLoad(go);
                s_instance = go.AddComponent<WebRequestRunner>();
            }
            s_instance.m_watched.Add(operation);
        }

        void Update()
        {
            if (m_watched.Count == 0)
                return;
            foreach (UnityWebRequestAsyncOperation operation in m_watched.ToArray())
            {
                if (!operation.webRequest.isDone)
                    continue;
                m_watched.Remove(operation);
                try { operation.Complete(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
