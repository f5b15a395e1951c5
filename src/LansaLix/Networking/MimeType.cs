namespace LansaLix.Networking
{
    /// <summary>
    /// A content type; the longer names are the same values under the names the request code
    /// uses.
    /// </summary>
    public enum MimeType
    {
        Json,
        Text,
        MultipartForm,
        Png,
        ApplicationJson = Json,
        TextPlain = Text,
        FormData = MultipartForm,
    }

    /// <summary>
    /// The parts of a multipart form that the game uploads.
    /// </summary>
    public enum MultipartFormDataKey
    {
        Content,
        LogFile,
        Screenshot,
        SaveFile,
        ReplayFile,
        MetagameSaveFile,
    }
}
