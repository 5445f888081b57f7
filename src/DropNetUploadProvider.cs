/*
 * Connects the upload framework to Dropbox through a single DropNet client created in the
 * constructor and shared by every operation. Login runs in two steps: BuildLoginUrl produces an
 * OAuth2 code-flow URL, and RequestAccessToken later reads the redirect query, checks the state
 * and returns the code. Before listing or uploading, each operation calls ValidateCredentialAsync
 * to put the stored token on the shared client. Listing and uploading run on the thread pool, set
 * IsBusy while working, log failures and rethrow them to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using DropNet;
using DropNet.Authenticators;
using DropNet.Models;
using FontAwesome.WPF;
using log4net;
using RestSharp.Contrib;
using Watermark.UploadProviders;

internal sealed class DropNetUploadProvider : CloudUploadProvider
{
    public DropNetUploadProvider(ILog logger, IWebProxy proxy)
        : base(logger, proxy)
    {
        // The root is the path "/", which GetFolderContentsAsync lists when no folder is given.
        Root = new UploadMetadata
        {
            Name = "/",
            IsFolder = true,
            Path = "/"
        };

        _client = new DropNetClient(APIKey, ApplicationSecret, proxy, DropNetClient.AuthenticationMethod.OAuth2);
    }

    public override Guid Guid => new Guid("e614674a-5be3-4933-838a-d40077edc865");

    public override string Name => "Dropbox";

    public override string APIKey { get; } = "YOUR_DROPBOX_APP_KEY";

    public override string ApplicationSecret { get; } = "YOUR_DROPBOX_APP_SECRET";

    public override FontAwesomeIcon Icon => FontAwesomeIcon.Dropbox;

    public override bool UsesApplicationPermissions => true;

    public override bool PermissionChanged => false;

    public override bool SupportsFolders => true;

    public override UploadMetadata Root { get; }

    public override Task<bool> Deauthorise(ref UploadProviderCredential credentials)
    {
        var credential = credentials;
        // The lambda captures the local copy because a ref parameter cannot be used inside a
        // lambda; it clears the credential and marks it disconnected.
        return Task.Run(() =>
        {
            credential.Clear();
            credential.HasConnected = false;
            return true;
        });
    }

    public override string BuildLoginUrl(string state, string redirectUri)
    {
        // The state passed here must be passed again to RequestAccessToken, which rejects any
        // redirect whose state differs.
        return _client.BuildAuthorizeUrl(OAuth2AuthorizationFlow.Code, redirectUri, state);
    }

    public override string RequestAccessToken(string state, string redirectUri, Uri uri)
    {
        // Cuts the redirect URI prefix off the full URI so that only the remaining query text is
        // parsed.
        var query = HttpUtility.ParseQueryString(uri.ToString().Remove(0, redirectUri.Length));

        if (query.AllKeys.All(i => i != "code"))
        {
            throw new Exception("Error during authentication");
        }

        if (query.AllKeys.All(i => i != "state"))
        {
            throw new Exception("Error during authentication");
        }

        if (query["state"] != state)
        {
            throw new Exception("Error during authentication");
        }

        // Raised only after the code and the matching state are both present. The value returned
        // is the authorization code, not a token.
        OnAuthorised();

        return query["code"];
    }

    public override bool IsRedirectUri(Uri uri)
    {
        // We need to use a hash to get the info we need
        return !(uri.Fragment).Contains("error");
    }

    public override Task<IEnumerable<UploadMetadata>> GetFolderContentsAsync(UploadProviderCredential credentials, UploadMetadata folder = null)
    {
        return Task.Run(() =>
            {
                try
                {
                    IsBusy = true;

                    // Blocks until the token is on the shared client, because the metadata call
                    // below depends on it.
                    ValidateCredentialAsync(credentials).GetAwaiter().GetResult();

                    var root = folder?.Path ?? Root.Path;

                    var apiMetadata = _client.GetMetaData(root, null, true, false);

                    var uploadMetadatas = new List<UploadMetadata>();
                    foreach (var child in apiMetadata.Contents)
                    {
                        uploadMetadatas.Add(CreateUploadMetadataFromApiMetadata(child));
                    }

                    return (IEnumerable<UploadMetadata>)uploadMetadatas;
                }
                catch (Exception e)
                {
                    Logger.Error("Unable to list cloud folder", e);
                    throw;
                }
                finally
                {
                    // Runs on success and on failure, so the busy flag is never left set by an
                    // exception.
                    IsBusy = false;
                }
            }
        );
    }

    private UploadMetadata CreateUploadMetadataFromApiMetadata(MetaData metaData)
    {
        return new UploadMetadata
        {
            IsFolder = metaData.Is_Dir,
            Name = metaData.Name,
            Path = metaData.Path,
            ModifiedDateTime = metaData.UTCDateModified
        };
    }

    public override Task PublishFileAsync(UploadProviderCredential credentials, UploadMetadata destination, string fileName, string filePath, bool overwrite)
    {
        return Task.Run(() =>
        {
            try
            {
                IsBusy = true;

                ValidateCredentialAsync(credentials).GetAwaiter().GetResult();

                // A missing file is turned into a FileNotFoundException, which the catch below
                // logs and rethrows.
                if (!new FileInfo(filePath).Exists)
                {
                    throw new FileNotFoundException(filePath);
                }

                using (var file = new FileStream(filePath, FileMode.Open))
                {
                    _client.UploadFile(destination.Path, fileName, file, overwrite, null);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to send file", ex);
                throw;
            }
            finally
            {
                IsBusy = false;
            }
        });
    }

    protected override Task ValidateCredentialAsync(UploadProviderCredential credential)
    {
        return Task.Run(() =>
        {
            // No server call is made here; the token is only stored on the shared client, and
            // later API calls use it.
            _client.UserLogin = new UserLogin { Token = credential.Token };
        });
    }


    #region Private Fields

    private readonly DropNetClient _client;

    #endregion
}
