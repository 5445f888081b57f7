/*
 * Connects the upload framework to OneDrive: it runs the Microsoft account OAuth code flow to get
 * an access token, then uses the OneDrive SDK to list folders and upload files. The login URL and
 * token exchange are plain HTTP calls made with RestSharp. Browsing, publishing and sign-out all
 * go through one cached IOneDriveClient. ValidateCredentialAsync creates or reuses that client,
 * and browse and publish await it before touching the client. Both run on the thread pool, set
 * IsBusy while working, and log then rethrow any failure.
 */
using FontAwesome.WPF;
using log4net;
using Microsoft.OneDrive.Sdk;
using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Contrib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Watermark.UploadProviders;

internal sealed class OneDriveUploadProvider : CloudUploadProvider
{
  /// <summary>
  /// The same scopes are space-joined into the login URL and passed again when the SDK client
  /// authenticates.
  /// </summary>
  private readonly string[] Scopes;
  private readonly UploadMetadata RootFolder;
  /// <summary>
  /// Created lazily by ValidateCredentialAsync and stays null until then.
  /// </summary>
  private IOneDriveClient _client;

  public OneDriveUploadProvider(ILog log, IWebProxy proxy) : base(log, proxy) { Scopes = new[] { "wl.signin", "onedrive.readwrite", "onedrive.appfolder" }; RootFolder = new UploadMetadata { Name = "/", IsFolder = true, Path = "/OneDrive/Images/" }; }

  public override Guid GetProviderId() { return new Guid("79CC4034-9254-406B-8A1F-A65CCD6D8E81"); }
  public override string GetDisplayName() { return "OneDrive"; }
  public override FontAwesomeIcon GetIcon() { return FontAwesomeIcon.Windows; }
  public override bool SupportsFolderBrowsing() { return true; }
  public override bool SupportsAnonymousSharing() { return false; }
  public override bool SupportsPublishing() { return true; }
  public override UploadMetadata GetRootFolder() { return RootFolder; }

  public override string APIKey { get { return "YOUR_ONEDRIVE_CLIENT_ID"; } }
  public override string ApplicationSecret { get { return "YOUR_ONEDRIVE_CLIENT_SECRET"; } }

  public override string BuildLoginUrl(string state, string callbackUrl)
  {
    return string.Format("https://login.live.com/oauth20_authorize.srf?client_id={0}&scope={1}&response_type=code&redirect_uri={2}",
      APIKey,
      string.Join(" ", Scopes),
      callbackUrl);
  }

  public override string RequestAccessToken(string state, string callbackUrl, Uri response)
  {
    var parameters = HttpUtility.ParseQueryString(response.ToString().Remove(0, callbackUrl.Length));
    // A response without a code returns null instead of throwing.
    if (parameters.AllKeys.All(key => key != "code"))
    {
      Log.Info("The OneDrive authorisation response did not contain a code.");
      return null;
    }
    var client = new RestClient("https://login.live.com");
    client.Proxy = Proxy;
    var request = new RestRequest("oauth20_token.srf", Method.POST);
    request.AddParameter("client_id", APIKey);
    request.AddParameter("redirect_uri", callbackUrl);
    request.AddParameter("client_secret", ApplicationSecret);
    request.AddParameter("code", parameters["code"]);
    request.AddParameter("grant_type", "authorization_code");
    var result = client.Execute(request);
    // Any status other than 200 throws, carrying RestSharp's error message.
    if (result.StatusCode != HttpStatusCode.OK) throw new Exception(string.Format("Failed to retrieve the OneDrive access token: {0}", result.ErrorMessage));
    JToken accessToken;
    if (!JObject.Parse(result.Content).TryGetValue("access_token", out accessToken)) throw new Exception("The OneDrive response did not contain an access token.");
    // The base class is notified before the token string is handed back.
    OnAccessTokenReceived();
    return accessToken.Value<string>();
  }

  public override bool IsRedirectUri(Uri response)
  {
    var fragment = response.Fragment;
    // Any fragment containing "error" is rejected. For example, "#error=access_denied" gives
    // false, and an empty fragment gives true.
    return !fragment.Contains("error");
  }

  public override Task<bool> Deauthorise(ref UploadProviderCredential credentials)
  {
    // A ref parameter cannot be captured by a lambda, so the lambda works on this local copy of
    // the reference.
    var credential = credentials;
    return Task.Run(async () =>
    {
      // Signs out only if a client was ever built; the credential is cleared either way.
      if (_client != null) await _client.SignOutAsync();
      credential.Clear();
      credential.HasConnected = false;
      return true;
    });
  }

  private static UploadMetadata ParseMetadata(Item item)
  {
    // Strips the SDK's "/drive/root:" prefix. For example, parent "/drive/root:/Images" and name
    // "a.png" give "/Images/a.png".
    return new UploadMetadata
    {
      Path = string.Format("{0}{1}{2}", item.ParentReference.Path.Replace("/drive/root:", string.Empty), "/", item.Name),
      Name = item.Name,
      Description = item.Description,
      IsFolder = item.Folder != null,
      ModifiedDateTime = item.LastModifiedDateTime?.UtcDateTime
    };
  }

  public override async Task<IEnumerable<UploadMetadata>> GetFolderContentsAsync(UploadProviderCredential credentials, UploadMetadata folder = null)
  {
    return await Task.Run(async () =>
    {
      try
      {
        IsBusy = true;
        var metadata = new List<UploadMetadata>();
        await ValidateCredentialAsync(credentials);
        // A null folder gives an empty path, which lists the drive root. Other paths are
        // URI-escaped.
        var request = _client.Drive.Root.ItemWithPath(folder == null ? string.Empty : Uri.EscapeUriString(folder.Path)).Children.Request();
        var page = await request.GetAsync();
        // Follows NextPageRequest until it is null, so every page of children is collected.
        while (true)
        {
          metadata.AddRange(page.Select(ParseMetadata));
          if (page.NextPageRequest == null) break;
          page = await page.NextPageRequest.GetAsync();
        }
        return metadata;
      }
      catch (Exception ex) { Log.Error("Failed to retrieve OneDrive folder metadata.", ex); throw; }
      finally { IsBusy = false; }
    });
  }

  public override Task<UploadMetadata> CreateFolderAsync(UploadProviderCredential credentials, UploadMetadata folder, string name) { throw new NotImplementedException(); }

  public override Task PublishFileAsync(UploadProviderCredential credentials, UploadMetadata file, string name, string completeLocalPath, bool anonymous)
  {
    return Task.Run(async () =>
    {
      try
      {
        IsBusy = true;
        await ValidateCredentialAsync(credentials);
        // Checks that the file exists before opening it, so a missing path raises
        // FileNotFoundException with that path.
        if (!new FileInfo(completeLocalPath).Exists) throw new FileNotFoundException(completeLocalPath);
        // The target is "OneDrive/Images" plus file.Path, a separator unless the path is "/", and
        // the name. For example, "/" and "a.png" give "OneDrive/Images/a.png", and "/Trips" gives
        // "OneDrive/Images/Trips/a.png".
        using (Stream stream = new FileStream(completeLocalPath, FileMode.Open))
          await _client.ItemWithPath(Uri.EscapeUriString(string.Format("{0}{1}{2}{3}",
            "OneDrive/Images", file.Path, file.Path == "/" ? string.Empty : "/", name))).Content.Request().PutAsync<Item>(stream);
      }
      catch (Exception ex) { Log.Error("Failed to upload file to OneDrive.", ex); throw; }
      finally { IsBusy = false; }
    });
  }

  protected override async Task ValidateCredentialAsync(UploadProviderCredential credentials)
  {
    // Keeps the cached client while it is authenticated and its session is not about to expire.
    if (_client != null && _client.IsAuthenticated && _client.AuthenticationProvider != null && !_client.AuthenticationProvider.CurrentAccountSession.IsExpiring()) return;
    // Otherwise replaces the cached client with one silently authenticated from the stored
    // credential token.
    _client = await OneDriveClient.GetSilentlyAuthenticatedMicrosoftAccountClient(APIKey, null, Scopes, ApplicationSecret, credentials.Token, null, null);
  }
}
