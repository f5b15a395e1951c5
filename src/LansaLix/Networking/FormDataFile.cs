/*
 * One file for a multipart upload: its name, its bytes and its form key.
 */
namespace LansaLix.Networking
{
    public class FormDataFile
    {
        public string FileName { get; set; }
        public byte[] Bytes { get; set; }
        public MultipartFormDataKey Key { get; set; }
    }
}
