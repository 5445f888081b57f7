// Stand-in for the Google.Apis.Drive.v2 package (not served here). The Drive is a local folder,
// DriveFolder: Files.List lists every file and folder in it with its parent, and Files.Insert
// stores an upload in the folder its parent names (the root when that is empty). The service
// itself, its initializer and the upload status come from the served Google.Apis.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Google.Apis.Drive.v2.Data;
using Google.Apis.Services;
using Google.Apis.Upload;
using File = Google.Apis.Drive.v2.Data.File;

namespace Google.Apis.Drive.v2
{
    public class DriveService : BaseClientService
    {
        public DriveService(Initializer initializer) : base(initializer)
        {
            Files = new FilesResource();
        }

        public static string DriveFolder { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GoogleDrive");

        public FilesResource Files { get; }

        public override string Name => "drive";
        public override string BaseUri => "https://www.googleapis.com/drive/v2/";
        public override string BasePath => "drive/v2/";
        public override IList<string> Features => new string[0];

        public static class Scope
        {
            public const string Drive = "https://www.googleapis.com/auth/drive";
        }
    }

    public class FilesResource
    {
        public ListRequest List()
        {
            return new ListRequest();
        }

        /// <summary>
        /// contentType is ignored in this stub, whereas the Drive upload sends it as the media's
        /// content type.
        /// </summary>
        public InsertMediaUpload Insert(File body, Stream stream, string contentType)
        {
            return new InsertMediaUpload(body, stream);
        }

        public class ListRequest
        {
            public string Q { get; set; }
            public string PageToken { get; set; }

            /// <summary>
            /// This stub ignores Q and PageToken and returns every item in a single page with no
            /// NextPageToken, whereas the Drive API filters by the query and pages its results.
            /// </summary>
            public FileList Execute()
            {
                Directory.CreateDirectory(DriveService.DriveFolder);
                var root = new DirectoryInfo(DriveService.DriveFolder);
                return new FileList
                {
                    Items = root.GetFileSystemInfos("*", SearchOption.AllDirectories).Select(i => new File
                    {
                        Id = RelativeId(root, i.FullName),
                        Title = i.Name,
                        MimeType = i is DirectoryInfo ? "application/vnd.google-apps.folder" : "application/octet-stream",
                        ModifiedDate = i.LastWriteTime,
                        Parents = new List<ParentReference>
                        {
                            new ParentReference
                            {
                                Id = RelativeId(root, Path.GetDirectoryName(i.FullName)),
                                IsRoot = Path.GetDirectoryName(i.FullName) == root.FullName.TrimEnd(Path.DirectorySeparatorChar)
                            }
                        }
                    }).ToList()
                };
            }

            private static string RelativeId(DirectoryInfo root, string path)
            {
                return path.Substring(root.FullName.TrimEnd(Path.DirectorySeparatorChar).Length).TrimStart(Path.DirectorySeparatorChar);
            }
        }

        public class InsertMediaUpload
        {
            private readonly File _body;
            private readonly Stream _stream;

            public InsertMediaUpload(File body, Stream stream)
            {
                _body = body;
                _stream = stream;
            }

            public Task<IUploadProgress> UploadAsync()
            {
                return Task.Run<IUploadProgress>(() =>
                {
                    try
                    {
                        var folder = Path.Combine(DriveService.DriveFolder, _body.Parents?.FirstOrDefault()?.Id ?? string.Empty);
                        using (var output = System.IO.File.Create(Path.Combine(folder, _body.Title)))
                            _stream.CopyTo(output);
                        return new UploadProgress {Status = UploadStatus.Completed, BytesSent = _stream.Length};
                    }
                    catch (Exception ex)
                    {
                        return new UploadProgress {Status = UploadStatus.Failed, Exception = ex};
                    }
                });
            }
        }

        private class UploadProgress : IUploadProgress
        {
            public UploadStatus Status { get; set; }
            public long BytesSent { get; set; }
            public Exception Exception { get; set; }
        }
    }
}

namespace Google.Apis.Drive.v2.Data
{
    public class File
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string MimeType { get; set; }
        public DateTime? ModifiedDate { get; set; }
        public IList<ParentReference> Parents { get; set; }
    }

    public class FileList
    {
        public IList<File> Items { get; set; }
        public string NextPageToken { get; set; }
    }

    public class ParentReference
    {
        public string Id { get; set; }
        public bool? IsRoot { get; set; }
    }
}
