// Stand-in for the Unity engine's web request body handlers (UnityEngine.Networking): DownloadHandler, DownloadHandlerBuffer, UploadHandler, UploadHandlerRaw.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        byte[] m_data;

        public string text => m_data == null ? null : Encoding.UTF8.GetString(m_data);

        internal void ReceiveData(byte[] body) => m_data = body;

        /// <summary>
        /// Empty here, while Unity's handlers release their native buffers on Dispose.
        /// </summary>
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class UploadHandler : IDisposable
    {
        internal byte[] data { get; set; }
        public string contentType { get; set; }

        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }
}
