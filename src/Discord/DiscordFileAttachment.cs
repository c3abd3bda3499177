namespace DordeBex.Discord
{
    /// <summary>
    /// Represents a file to be attached to a Discord webhook message.
    /// Used with Content-Type "multipart/form-data" for file uploads.
    /// </summary>
    public class DiscordFileAttachment
    {
        /// <summary>
        /// Filename as it will appear in Discord (e.g., "screenshot_2026-04-06.jpg").
        /// </summary>
        public string FileName;

        /// <summary>
        /// Raw file content as byte array.
        /// </summary>
        public byte[] Content;

        /// <summary>
        /// MIME type (e.g., "image/jpeg", "text/plain", "application/gzip").
        /// Defaults to "text/plain".
        /// </summary>
        public string ContentType;

        /// <summary>
        /// The byte array is kept as given, not copied; null or empty content means the file is
        /// left out of the upload.
        /// </summary>
        public DiscordFileAttachment(string fileName, byte[] content, string contentType = "text/plain")
        {
            FileName = fileName;
            Content = content;
            ContentType = contentType;
        }

        public DiscordFileAttachment(string fileName, string textContent, string contentType = "text/plain")
        {
            FileName = fileName;
            // A null string becomes an empty body, and that empty file is then skipped when
            // sending.
            Content = System.Text.Encoding.UTF8.GetBytes(textContent ?? "");
            ContentType = contentType;
        }
    }
}
