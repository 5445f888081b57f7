/*
 * Connects the upload framework to Google Drive through an OAuth authorization-code login and the
 * Drive v2 client. A login URL is built, the callback URL is parsed for a code, and that code is
 * exchanged for a refresh token, which the caller keeps as the credential's token. Folder listing
 * and file publishing each call ValidateCredentialAsync first. That call builds the shared
 * DriveService from the refresh token, or refreshes its access token once it has expired.
 * Deauthorise disposes and clears that shared service, and both long operations hold IsBusy true
 * while they run, logging and rethrowing any failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using FontAwesome.WPF;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Drive.v2;
using Google.Apis.Drive.v2.Data;
using Google.Apis.Services;
using log4net;
using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Contrib;
using Watermark.UploadProviders;
using File = Google.Apis.Drive.v2.Data.File;

sealed class GoogleDriveProvider : CloudUploadProvider
{
    /// <summary>
    /// Null until ValidateCredentialAsync first builds it, and again after Deauthorise. Its
    /// HttpClientInitializer is the UserCredential that is read back to check token expiry.
    /// </summary>
    private DriveService Service;

    public GoogleDriveProvider(ILog logger, IWebProxy proxy) : base(logger, proxy)
    {
        ActiveFolders = new[] { "Google Drive/" };
        // The root has no Id, so passing it to GetFolderContentsAsync selects the top-level
        // folders.
        CurrentFolder = new UploadMetadata {Name = "Google Drive", IsFolder = true, Path = "/" };
    }

    public override Guid ProviderId => new Guid("a7efb62c-927e-4b48-a8cc-e90a299fc1f9");
    public override string DisplayName => "GoogleDrive";
    public override FontAwesomeIcon Icon => FontAwesomeIcon.Google;
    public override bool SupportsUpload => true;
    public override bool SupportDescription => false;
    public override bool SupportsFolders => true;
    public override UploadMetadata GetRootFolder => CurrentFolder;

    public override string APIKey => "";
    public override string ApplicationSecret => "";


    public override string BuildLoginUrl(string state, string redirectUrl)
    {
        // The offline access type asks the token endpoint to return a refresh token as well, which
        // RequestAccessToken requires.
        return
            $"{AuthoriseBaseUrl}/o/oauth2/v2/auth?client_id={APIKey}&response_type=code&access_type=offline&immediate=1&force_promt=true&display=popup&scope={DriveService.Scope.Drive}&redirect_uri={redirectUrl}";
    }

    public override string RequestAccessToken(string state, string redirectUrl, Uri url)
    {
        var collection = HttpUtility.ParseQueryString(url.ToString().Remove(0, redirectUrl.Length));
        var keys = collection.AllKeys;

        // A callback without a code returns null instead of throwing.
        if (keys.All(a => a != "code"))
        {
            Logger.Info("Unable to obtain an authorisation code");
            return null;
        }

        var client = new RestClient("https://www.googleapis.com/oauth2/v4/token");
        client.Proxy = HttpClientProxy;

        var request = new RestRequest(string.Empty, Method.POST);
        request.AddParameter("client_id", APIKey);
        // The redirect_uri sent here has to match the one placed in the login URL for the exchange
        // to succeed.
        request.AddParameter("redirect_uri", redirectUrl);
        request.AddParameter("client_secret", ApplicationSecret);
        request.AddParameter("code", collection["code"]);
        request.AddParameter("grant_type", "authorization_code");

        var response = client.Execute(request);

        // Any status other than 200 throws, with the transport error message appended.
        if (response.StatusCode != HttpStatusCode.OK)
            throw new Exception(string.Format("Unable to login to Google Drive at this time, please try again later ({0})", response.ErrorMessage));

        var resultJson = JObject.Parse(response.Content);

        JToken parsedToken = null;
        // Only the refresh token is returned; the access token in the same response is dropped.
        // ValidateCredentialAsync later gets a fresh access token from this refresh token.
        if (resultJson.TryGetValue("refresh_token", out parsedToken) == false) throw new Exception("Unable to obtain a token from the Google Drive API");
        return parsedToken.Value<string>();
    }


    public override bool IsRedirectUri(Uri uri)
    {
        // Returns true for any URI whose fragment lacks "access_token", including a URI with an
        // empty fragment.
        return !uri.Fragment.Contains("access_token");
    }

    public override Task<bool> Deauthorise(ref UploadProviderCredential credential)
    {
        // A ref parameter cannot be captured inside a lambda, so the credential is copied to a
        // local first.
        var currentCredential = credential;
        return Task.Run(() =>
        {
            var driveService = Service;
            if (driveService != null)
            {
                driveService.Dispose();
            }

            Service = null;
            // After this, the next operation rebuilds Service from whatever token the credential
            // then holds.
            currentCredential.Flush();

            currentCredential.HasConnected = false;
            return true;
        });
    }

    public override Task<IEnumerable<UploadMetadata>> GetFolderContentsAsync(UploadProviderCredential credential, UploadMetadata parent = null)
    {
        return Task.Run<IEnumerable<UploadMetadata>>(async () =>
        {
            IsBusy = true;

            var children = new List<UploadMetadata>();

            try
            {
                await ValidateCredentialAsync(credential);

                string pageToken = string.Empty;

                do
                {
                    var listRequest = Service.Files.List();
                    // The query lists every folder in the drive, not only the children of parent,
                    // so parentage is filtered on the client below.
                    listRequest.Q = "mimeType = \'application/vnd.google-apps.folder\'";
                    // The first page uses an empty token, and the loop stops once NextPageToken
                    // comes back null or empty.
                    listRequest.PageToken = pageToken;

                    var filesResult = listRequest.Execute();

                    foreach (var file in filesResult.Items)
                    {
                        // With no parent, or a parent with an empty Id, the code keeps folders
                        // with a root parent. Otherwise it keeps folders whose parent list
                        // contains parent.Id.
                        if (String.IsNullOrEmpty(parent?.Id) && file.Parents.Any(p => p.IsRoot.GetValueOrDefault()))
                        {
                            children.Add(ToUploadMetadata(parent, file));
                        }
                        else if (parent != null && file.Parents.Any(p => p.Id == parent.Id))
                        {
                            children.Add(ToUploadMetadata(parent, file));
                        }
                    }

                    pageToken = filesResult.NextPageToken;
                } while (!string.IsNullOrEmpty(pageToken));

                return children;
            }
            catch (Exception e)
            {
                Logger.Error("Unable to get folder contents", e);
                throw;
            }
            finally
            {
                IsBusy = false;
            }
        });
    }




    public override Task<UploadMetadata> CreateFolderAsync(UploadProviderCredential credential, UploadMetadata parent, string folderName)
    {
        // This throws synchronously when called, rather than returning a faulted task.
        throw new NotSupportedException();
    }

    public override Task PublishFileAsync(UploadProviderCredential credential, UploadMetadata parent, string localFilePath, string remoteTitle, bool update)
    {
        return Task.Run(async () =>
        {
            IsBusy = true;

            try
            {
                await ValidateCredentialAsync(credential);

                // Checking first turns a missing file into FileNotFoundException before any stream
                // is opened or request is made.
                if (!new FileInfo(localFilePath).Exists) throw new FileNotFoundException(localFilePath);
                using (var stream = new FileStream(localFilePath, FileMode.Open))
                {
                    // Title and Description both take remoteTitle. The file goes under a single
                    // parent, parent.Id, so parent must not be null.
                    var body = new File { Title = remoteTitle, Description = remoteTitle, Parents = new List<Google.Apis.Drive.v2.Data.ParentReference> { new Google.Apis.Drive.v2.Data.ParentReference { Id = parent.Id } } };
                    var insertRequest = Service.Files.Insert(body, stream, "");

                    var uploadProgress = await insertRequest.UploadAsync();
                    // UploadAsync reports failure in its progress result instead of throwing, so
                    // the error is rethrown here to reach the logging catch.
                    if (uploadProgress.Exception != null) throw uploadProgress.Exception;
                }
            }
            catch (Exception e)
            {
                Logger.Error("Unable to publish the file", e);
                throw;
            }
            finally
            {
                IsBusy = false;
            }
        });
    }

    protected override async Task ValidateCredentialAsync(UploadProviderCredential credential)
    {
        if (Service != null)
        {
            var serviceCredential = (UserCredential)Service.HttpClientInitializer;
            // Expiry is the issue time plus the lifetime. For example, a token issued at 10:00
            // with 3600 seconds expires at 11:00, and until then the method returns without a
            // network call. A missing lifetime counts as 0, which forces a refresh.
            var accessTokenExpireTime = serviceCredential.Token.Issued.AddSeconds(serviceCredential.Token.ExpiresInSeconds.GetValueOrDefault());
            if (accessTokenExpireTime > DateTime.Now) return;
        }

        if (Service != null)
        {
            // The existing service keeps its UserCredential and only swaps in a new access token.
            await ((UserCredential)Service.HttpClientInitializer).RefreshTokenAsync(System.Threading.CancellationToken.None);
        }
        else
        {
            var secret = new ClientSecrets
            {
                ClientId = this.APIKey,
                ClientSecret = this.ApplicationSecret
            };

            var initializer = new AuthorizationCodeFlow.Initializer(GoogleAuthConsts.AuthorizationUrl, GoogleAuthConsts.OobCallbackUrl)
            {
                ClientSecrets = secret
            };

            var authorisationCodeFow = new AuthorizationCodeFlow(initializer);

            // The token starts with only the stored refresh token. Refreshing it at once gives the
            // new DriveService a valid access token before first use.
            var token = new TokenResponse
            {
                RefreshToken = credential.Token
            };

            UserCredential userCredential = null;
            userCredential = new UserCredential(
                authorisationCodeFow,
                userId: string.Empty,
                token);

            await userCredential.RefreshTokenAsync(System.Threading.CancellationToken.None);

            Service = new DriveService(new BaseClientService.Initializer
            {
                ApiKey = APIKey,
                HttpClientInitializer = userCredential,
                ApplicationName = AppInfo.AppName
            });
        }
    }

    /// <summary>
    /// Joins the parent path and the title, adding "/" only when the parent path does not already
    /// end with one. For example, "/" and "Photos" give "/Photos", "/Photos" and "2020" give
    /// "/Photos/2020", and no parent gives "/Photos".
    /// </summary>
    private static UploadMetadata ToUploadMetadata(UploadMetadata parent, File file)
    {
        return new UploadMetadata
        {
            Id = file.Id,
            Path = string.Format("{0}{1}{2}", parent?.Path ?? string.Empty, (parent?.Path?.EndsWith("/") ?? false) ? string.Empty : "/", file.Title),
            Description = file.Description,
            IsFolder = file.MimeType == "application/vnd.google-apps.folder",
            ModifiedDateTime = file.ModifiedDate,
            Name = file.Title
        };
    }
}
