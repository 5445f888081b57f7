// Stand-in for the DropNet package (not served here). The Dropbox drive is a local folder,
// DriveFolder, reached once an access token is set: GetMetaData lists it and UploadFile stores
// files in it. Signing in is not rebuilt: BuildAuthorizeUrl only builds the authorise address.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using DropNet.Authenticators;
using DropNet.Models;

namespace DropNet
{
    public class DropNetClient
    {
        private readonly string _apiKey;

        /// <summary>
        /// This stub ignores the app secret, proxy and authentication method, whereas DropNet's
        /// client uses them for its requests.
        /// </summary>
        public DropNetClient(string apiKey, string appSecret, IWebProxy proxy, AuthenticationMethod authenticationMethod)
        {
            _apiKey = apiKey;
        }

        public enum AuthenticationMethod
        {
            OAuth1,
            OAuth2
        }

        public static string DriveFolder { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DropNet");

        public UserLogin UserLogin { get; set; }

        public string BuildAuthorizeUrl(OAuth2AuthorizationFlow flow, string redirectUri, string state)
        {
            return "https://www.dropbox.com/oauth2/authorize?response_type=" + flow.ToString().ToLowerInvariant() +
                   "&client_id=" + Uri.EscapeDataString(_apiKey) + "&redirect_uri=" + Uri.EscapeDataString(redirectUri) +
                   "&state=" + Uri.EscapeDataString(state);
        }

        public MetaData GetMetaData(string path, string hash, bool list)
        {
            var local = LocalPath(path);
            if (!Directory.Exists(local))
            {
                if (File.Exists(local)) return ToMetaData(path, new FileInfo(local));
                if (path.Trim('/').Length > 0) throw new DirectoryNotFoundException(path);
                Directory.CreateDirectory(local);
            }

            var meta = ToMetaData(path, new DirectoryInfo(local));
            if (list)
                meta.Contents = new DirectoryInfo(local).GetFileSystemInfos()
                    .Select(i => ToMetaData(path.TrimEnd('/') + "/" + i.Name, i)).ToList();
            return meta;
        }

        public MetaData UploadFile(string path, string filename, Stream fileStream, bool overwrite)
        {
            var target = Path.Combine(LocalPath(path), filename);
            if (!overwrite && File.Exists(target)) throw new IOException("File exists: " + path + "/" + filename);
            using (var output = File.Create(target))
                fileStream.CopyTo(output);
            return ToMetaData(path.TrimEnd('/') + "/" + filename, new FileInfo(target));
        }

        private string LocalPath(string path)
        {
            if (string.IsNullOrEmpty(UserLogin?.Token)) throw new UnauthorizedAccessException("Not signed in.");
            return Path.Combine(new[] {DriveFolder}.Concat(path.Split(new[] {'/'}, StringSplitOptions.RemoveEmptyEntries)).ToArray());
        }

        private static MetaData ToMetaData(string path, FileSystemInfo info)
        {
            return new MetaData
            {
                Path = path,
                Name = info.Name,
                Is_Dir = info is DirectoryInfo,
                UTCDateModified = info.LastWriteTimeUtc
            };
        }
    }
}

namespace DropNet.Authenticators
{
    public enum OAuth2AuthorizationFlow
    {
        Code,
        Token
    }
}

namespace DropNet.Models
{
    public class UserLogin
    {
        public string Token { get; set; }
        public string Secret { get; set; }
    }

    public class MetaData
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public bool Is_Dir { get; set; }
        public DateTime UTCDateModified { get; set; }
        public List<MetaData> Contents { get; set; } = new List<MetaData>();
    }
}
