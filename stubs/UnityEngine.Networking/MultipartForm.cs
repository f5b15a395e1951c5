// Stand-in for the Unity engine's multipart form sections (UnityEngine.Networking): named parts of a multipart/form-data body.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public interface IMultipartFormSection
    {
        string sectionName { get; }
        byte[] sectionData { get; }
        string fileName { get; }
        string contentType { get; }
    }

    public class MultipartFormDataSection : IMultipartFormSection
    {
        public MultipartFormDataSection(string name, string data)
        {
            sectionName = name;
            // A null string gives an empty section body in this stub, unlike Unity, whose
            // constructor throws an ArgumentException for null or empty data.
            sectionData = Encoding.UTF8.GetBytes(data ?? "");
        }

        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName => null;
        public string contentType => null;
    }

    public class MultipartFormFileSection : IMultipartFormSection
    {
        public MultipartFormFileSection(string name, byte[] data, string fileName, string contentType)
        {
            sectionName = name;
            sectionData = data;
            this.fileName = fileName;
            this.contentType = string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType;
        }

        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName { get; }
        public string contentType { get; }
    }

    internal static class MultipartForm
    {
        internal static byte[] Serialize(List<IMultipartFormSection> sections, string boundary)
        {
            var body = new MemoryStream();
            void Write(string s)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(s);
                body.Write(bytes, 0, bytes.Length);
            }
            foreach (IMultipartFormSection section in sections)
            {
                Write("--" + boundary + "\r\n");
                Write("Content-Disposition: form-data; name=\"" + section.sectionName + "\"");
                if (!string.IsNullOrEmpty(section.fileName))
                    Write("; filename=\"" + section.fileName + "\"");
                Write("\r\n");
                if (!string.IsNullOrEmpty(section.contentType))
                    Write("Content-Type: " + section.contentType + "\r\n");
                Write("\r\n");
                byte[] data = section.sectionData ?? new byte[0];
                body.Write(data, 0, data.Length);
                Write("\r\n");
            }
            Write("--" + boundary + "--\r\n");
            return body.ToArray();
        }
    }
}
