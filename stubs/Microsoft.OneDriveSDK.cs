// Stand-in for the Microsoft.OneDriveSDK package (not served here). The drive is a local folder,
// DriveFolder: a folder's Children request lists it and an item's Content request stores a file
// in it. Signing in is not rebuilt: any refresh token gives an authenticated client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.OneDrive.Sdk
{
    public interface IOneDriveClient
    {
        bool IsAuthenticated { get; }
        AuthenticationProvider AuthenticationProvider { get; }
        DriveRequestBuilder Drive { get; }
        ItemRequestBuilder ItemWithPath(string path);
        Task SignOutAsync();
    }

    public class OneDriveClient : IOneDriveClient
    {
        private const string RootTag = "/drive/root:";

        public static string DriveFolder { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OneDrive");

        public bool IsAuthenticated => AuthenticationProvider != null;
        public AuthenticationProvider AuthenticationProvider { get; private set; }
        public DriveRequestBuilder Drive { get; } = new DriveRequestBuilder();

        /// <summary>
        /// Any non-empty refresh token gives a client here, and no service is contacted. The SDK
        /// uses the token to obtain a session.
        /// </summary>
        public static Task<IOneDriveClient> GetSilentlyAuthenticatedMicrosoftAccountClient(string appId, string returnUrl,
            string[] scopes, string clientSecret, string refreshToken, object serviceInfoProvider)
        {
            if (string.IsNullOrEmpty(refreshToken)) throw new UnauthorizedAccessException("No refresh token.");
            IOneDriveClient client = new OneDriveClient
            {
                AuthenticationProvider = new AuthenticationProvider {CurrentAccountSession = new AccountSession()}
            };
            return Task.FromResult(client);
        }

        public ItemRequestBuilder ItemWithPath(string path)
        {
            var relative = Uri.UnescapeDataString(path);
            return new ItemRequestBuilder(relative.StartsWith(RootTag) ? relative.Substring(RootTag.Length) : relative);
        }

        public Task SignOutAsync()
        {
            AuthenticationProvider = null;
            return Task.FromResult(0);
        }
    }

    public class AuthenticationProvider
    {
        public AccountSession CurrentAccountSession { get; set; }
    }

    public class AccountSession
    {
        /// <summary>
        /// Always false in this stub, whereas the SDK's session reports when its token is close to
        /// expiring.
        /// </summary>
        public bool IsExpiring()
        {
            return false;
        }
    }

    public class DriveRequestBuilder
    {
        public ItemRequestBuilder Root { get; } = new ItemRequestBuilder(string.Empty);
    }

    public class ItemRequestBuilder
    {
        private readonly string _path;

        public ItemRequestBuilder(string path)
        {
            _path = "/" + string.Join("/", path.Split(new[] {'/'}, StringSplitOptions.RemoveEmptyEntries));
        }

        internal string LocalPath => Path.Combine(new[] {OneDriveClient.DriveFolder}
            .Concat(_path.Split(new[] {'/'}, StringSplitOptions.RemoveEmptyEntries)).ToArray());

        public ItemRequestBuilder ItemWithPath(string path)
        {
            return new ItemRequestBuilder(_path + "/" + Uri.UnescapeDataString(path));
        }

        public ItemRequestBuilder Children => this;
        public ItemRequestBuilder Content => this;

        public ItemRequestBuilder Request()
        {
            return this;
        }

        public Task<ChildrenCollectionPage> GetAsync()
        {
            return Task.Run(() =>
            {
                Directory.CreateDirectory(OneDriveClient.DriveFolder);
                var page = new ChildrenCollectionPage();
                page.AddRange(new DirectoryInfo(LocalPath).GetFileSystemInfos().Select(i => ToItem(_path, i)));
                return page;
            });
        }

        public Task<T> PutAsync<T>(Stream content) where T : Item
        {
            return Task.Run(() =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LocalPath));
                using (var output = File.Create(LocalPath))
                    content.CopyTo(output);
                return (T) ToItem(_path.Substring(0, _path.LastIndexOf('/')), new FileInfo(LocalPath));
            });
        }

        private static Item ToItem(string parentPath, FileSystemInfo info)
        {
            return new Item
            {
                Name = info.Name,
                Folder = info is DirectoryInfo ? new Folder() : null,
                LastModifiedDateTime = info.LastWriteTimeUtc,
                ParentReference = new ItemReference {Path = "/drive/root:" + parentPath.TrimEnd('/')}
            };
        }
    }

    public class ChildrenCollectionPage : List<Item>
    {
        /// <summary>
        /// Always null here, so listings never page. In the SDK it gives a request for the next
        /// page when there is one.
        /// </summary>
        public ItemRequestBuilder NextPageRequest => null;
    }

    public class Item
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Folder Folder { get; set; }
        public DateTimeOffset? LastModifiedDateTime { get; set; }
        public ItemReference ParentReference { get; set; }
    }

    public class Folder
    {
    }

    public class ItemReference
    {
        public string Path { get; set; }
    }
}
