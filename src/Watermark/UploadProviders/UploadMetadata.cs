using System;

namespace Watermark.UploadProviders
{
    /// <summary>
    /// A file or folder on an upload provider's drive; a folder is kept as a credential's upload
    /// destination.
    /// </summary>
    public class UploadMetadata
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public string Description { get; set; }
        public bool IsFolder { get; set; }
        public DateTime? ModifiedDateTime { get; set; }
    }
}
