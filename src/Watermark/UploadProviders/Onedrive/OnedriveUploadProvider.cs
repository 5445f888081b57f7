/*
 * Connects the tool to OneDrive. The authorise URL and the token exchange feed the shared OAuth2
 * sign-in, and the token kept in the credential is later used to build an SDK client silently.
 * Each folder listing and upload first calls UpdateClientCredentials and then works through the
 * shared _client. Each sets IsBusy while it runs, and logs and rethrows any failure. Paths are
 * kept relative to the drive root and start with "/", so listed folders can be passed back as
 * upload destinations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Windows;
using Microsoft.OneDrive.Sdk;
using log4net;
using Newtonsoft.Json.Linq;
using FontAwesome.WPF;
using RestSharp;
using Watermark.UploadProviders.OAuth2;
using Watermark.Views;

namespace Watermark.UploadProviders.Onedrive
{
    internal sealed class OnedriveUploadProvider : OAuth2Provider
    {
        /// <summary>
        /// OneDrive puts this prefix before the paths in ParentReference. It is stripped when
        /// listing and added when uploading, so UploadMetadata paths never contain it.
        /// </summary>
        private const string OneDriveRootTag = "/drive/root:";

        /// <summary>
        /// Created or replaced only in UpdateClientCredentials; every drive call except Deauthorise
        /// goes through that method first.
        /// </summary>
        private IOneDriveClient _client;
        /// <summary>
        /// The same scopes go into the authorise URL, joined with "+", and into the silent sign-in,
        /// so a change must suit both.
        /// </summary>
        private readonly string[] _scopes = { "onedrive.readwrite", "wl.offline_access", "wl.signin" };

        public OnedriveUploadProvider(ILog logger, IWebProxy proxy) : base(logger, proxy)
        {
            // PublishFileAsync checks for a Path of exactly "/" so that it does not write a double
            // slash.
            this.Root = new UploadMetadata { Name = "/", IsFolder = true, Path = "/" };
        }

        #region Properties
        public override Guid ProviderGuid { get { return new Guid("{0528C30C-A280-4C0A-838F-1C759124D357}"); } }
        public override string ProviderName { get { return "OneDrive"; } }
        public override FontAwesomeIcon ProviderIcon { get { return FontAwesomeIcon.Windows; } }

        public override bool Enabled
        {
            get { return true; }
        }
        
        public override bool RequiresUri { get { return false; } }
        public override bool SupportsDestination { get { return true; } }
        public override UploadMetadata Root { get; }

        //OAuth2
        public override string APIKey { get { return String.Empty; } }
        public override string ApplicationSecret { get { return String.Empty; } }
        #endregion

        #region Methods
        public override string GetAuthoriseUri(string state, string redirectUri)
        {
            return $"https://login.live.com/oauth20_authorize.srf?" +
                    $"client_id={APIKey}&" +
                    $"scope={String.Join("+", _scopes)}&" +
                    "response_type=code&" +
                    $"redirect_uri={redirectUri}";
        }

        /// <summary>
        /// Takes the part of the redirect URL after redirectUri, parses it as a query string and
        /// trades its code for tokens at the token endpoint. A missing code returns null, while a
        /// non-OK reply or a reply without refresh_token throws. TrackUsage runs only on success,
        /// and the refresh token, not the access token, is returned.
        /// </summary>
        public override string GetAccessToken(string state, string redirectUri, Uri url)
        {
            //application/x-www-form-urlencoded
            var rawResponse = url.ToString().Remove(0, redirectUri.Length);
            var response = RestSharp.Contrib.HttpUtility.ParseQueryString(rawResponse);

            if (response.AllKeys.All(k => k != "code"))
            {
                Logger.Info("OneDrive Application API Error (1)!");
                return null;
            }
            
            var client = new RestClient("https://login.live.com");
            client.Proxy = Proxy;

            var request = new RestRequest("/oauth20_token.srf", Method.POST);
            request.AddParameter("client_id", APIKey);
            request.AddParameter("redirect_uri", redirectUri);
            request.AddParameter("client_secret", ApplicationSecret);
            request.AddParameter("code", response["code"]);
            request.AddParameter("grant_type", "authorization_code");

            var tokenResponse = client.Execute(request);
            if (tokenResponse.StatusCode != HttpStatusCode.OK)
                throw new Exception($"OneDrive Application API Error (2)! Response: {tokenResponse.ErrorMessage}");

            var resultJson = JObject.Parse(tokenResponse.Content);
            JToken refresh;
            if (!resultJson.TryGetValue("refresh_token", out refresh))
                throw new Exception("OneDrive Application API Error (3)!");

            TrackUsage();
            
            return refresh.Value<string>();
        }
        
        public override bool IsRedirectOK(Uri uri)
        {
            // A redirect counts as failed only when its fragment contains "error"; the query part
            // is not checked here.
            return !uri.Fragment.Contains("error");
        }

        public override System.Threading.Tasks.Task<bool> Deauthorise(ref UploadProviderCredential credential)
        {
            // A lambda cannot capture a ref parameter, so the credential is copied to a local. It
            // is cleared and marked disconnected only after sign-out completes.
            var tCred = credential;
            return System.Threading.Tasks.Task.Run(async () =>
            {
                await _client.SignOutAsync();
                tCred.Clear();
                tCred.HasConnected = false;
                return true;
            });
        }

        public override System.Threading.Tasks.Task<IEnumerable<UploadMetadata>> GetFolderContentsAsync(UploadProviderCredential credential, UploadMetadata root = null)
        {
            return System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    this.IsBusy = true;
                    await UpdateClientCredentials(credential);

                    // A null root lists the drive root through an empty path. Other paths are
                    // escaped so that names with spaces still resolve.
                    var children = await _client.Drive.Root.ItemWithPath(root == null ? String.Empty : Uri.EscapeUriString(root.Path)).Children.Request().GetAsync();

                    var res = new List<UploadMetadata>();
                    // Results come in pages. NextPageRequest is followed until it is null, so
                    // large folders are returned in full.
                    while (true)
                    {
                        res.AddRange(children.Select(GetMetadataFrom));
                        if (children.NextPageRequest == null) break;
                        children = await children.NextPageRequest.GetAsync();
                    }

                    return (IEnumerable<UploadMetadata>)res;
                }
                catch (Exception ex)
                {
                    Logger.Error("OneDrive Get Folder Contents Failure!", ex);
                    throw;
                }
                finally
                {
                    this.IsBusy = false;
                }
            });
        }

        public override System.Threading.Tasks.Task PublishFileAsync(UploadProviderCredential credential, UploadMetadata root, string filename, string sourceFilePath, bool overwrite)
        {
            return System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    this.IsBusy = true;
                    await UpdateClientCredentials(credential);
                    
                    // Existence is checked first, so a missing source gives a
                    // FileNotFoundException that names the path.
                    FileInfo fi = new FileInfo(sourceFilePath);
                    if (!fi.Exists)
                        throw new FileNotFoundException(sourceFilePath);

                    using (var fs = new FileStream(sourceFilePath, FileMode.Open))
                    {
                        // Example: root.Path "/" with "a.jpg" gives "/drive/root:/a.jpg", and
                        // "/Photos" gives "/drive/root:/Photos/a.jpg". The open stream is sent as
                        // that item's content.
                        await _client.ItemWithPath(Uri.EscapeUriString($"{OneDriveRootTag}{root.Path}{(root.Path == "/" ? String.Empty : "/")}{filename}"))
                            .Content.Request().PutAsync<Item>(fs);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("OneDrive Publish File Failure!", ex);
                    throw;
                }
                finally
                {
                    this.IsBusy = false;
                }
            });
        }

        #region Helpers
        protected override async System.Threading.Tasks.Task UpdateClientCredentials(UploadProviderCredential credential)
        {
            //if we only refresh tokens it can be invalid. We have to build up the client all over again
            if (_client == null || !_client.IsAuthenticated || _client.AuthenticationProvider == null ||
                _client.AuthenticationProvider.CurrentAccountSession.IsExpiring())
                _client = await OneDriveClient.GetSilentlyAuthenticatedMicrosoftAccountClient(
                    this.APIKey, null, _scopes, ApplicationSecret, credential.Token, null);
        }
        
        /// <summary>
        /// Builds the drive-relative path from the parent's path. For example, a parent of
        /// "/drive/root:/Photos" and the name "a.jpg" give "/Photos/a.jpg". An item in the root,
        /// whose parent is "/drive/root:", gives "/a.jpg", which matches Root's "/".
        /// ModifiedDateTime stays null when no date is supplied.
        /// </summary>
        private static UploadMetadata GetMetadataFrom(Item child)
        {
            return new UploadMetadata
            {
                Path = $"{child.ParentReference.Path.Replace(OneDriveRootTag, String.Empty)}/{child.Name}",
                Description = child.Description,
                IsFolder = child.Folder != null,
                ModifiedDateTime = child.LastModifiedDateTime?.UtcDateTime,
                Name = child.Name
            };
        }
        #endregion
        #endregion
    }
}
