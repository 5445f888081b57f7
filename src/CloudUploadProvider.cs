using log4net;
using System;
using System.Net;
using System.Threading.Tasks;
using Watermark.UploadProviders;

public abstract class CloudUploadProvider : UploadProviderBase
{
    public abstract string APIKey { get; }
    public abstract string ApplicationSecret { get; }

    /// <summary>
    /// Uses the <c>OAuth</c> spec to provide an authorisation URI
    /// </summary>
    /// <param name="state">The random state the sign-in window sends and expects back</param>
    /// <param name="redirectUri">The URI the provider returns to once the user has decided</param>
    /// <returns>Formatted URI through which a user can authorise this application</returns>
    public abstract string BuildLoginUrl(string state, string redirectUri);

    /// <summary>
    /// Produces a request URI in <c>OAuth</c> format for exchanging the request token for the access token for a user
    /// once authorised.
    /// </summary>
    /// <param name="state">The random state the sign-in window sent</param>
    /// <param name="redirectUri">The redirect URI the authorisation URI named</param>
    /// <param name="url">The redirect URI that the provider returned to</param>
    public abstract string RequestAccessToken(string state, string redirectUri,
        Uri url);

    /// <summary>
    /// Determines whether the current authorisation URI has reached the final URI that will have the authorisation 
    /// request token in it once authorisation has been confirmed
    /// </summary>
    /// <param name="uri">Complete authorisation destination URI</param>
    /// <returns>Whether or not this URI is the one that contains the application authorisation token</returns>
    public abstract bool IsRedirectUri(Uri uri);

    /// <summary>
    /// Checks the credentials against the provider
    /// </summary>
    /// <param name="credentials">Credentials holding the token to check</param>
    protected abstract Task ValidateCredentialAsync(UploadProviderCredential credentials);

    /// <summary>
    /// Protected constructor
    /// </summary>
    /// <param name="log"></param>
    protected CloudUploadProvider(ILog log, IWebProxy proxy) : base(log, proxy) { }

    /// <summary>
    /// Checks the stored token against the provider and records whether the connection succeeded
    /// </summary>
    /// <param name="credentials">Credentials holding the token and the application/user keys</param>
    /// <returns>Whether or not the user has authenticated and authorised the application</returns>
    public override Task<bool> ConnectAsync(UploadProviderCredential credentials)
    {
        return Task.Run(async () =>
        {
            var hasConnected = false;
            try
            {
                LastConnectError = null;
                IsBusy = true;
                try
                {
                    // Without a token the application has not been authorised to use this provider
                    if (string.IsNullOrEmpty(credentials.Token))
                    {
                        return false;
                    }

                    await ValidateCredentialAsync(credentials);

                    // Perform a simple authentication request (rather than the query based one)
                    // to determine whether or not the user has authenticated and authorised the application
                    await GetFolderContentsAsync(credentials, null);
                    hasConnected = true;
                }
                catch (Exception ex)
                {
                    LastConnectError = ex.Message;
                    Log.Error(string.Format("Attempt to authenticate against {0} failed", ProviderName), ex);
                    return false;
                }
            }
            finally
            {
                IsBusy = false;
                credentials.HasConnected = hasConnected;
            }
            return true;
        });
    }

    /// <summary>
    /// Presents the user with the provider's authorisation window and, once the user has authorised,
    /// stores the resulting access token in the credentials.
    /// </summary>
    /// <param name="appId">The API Key which has been generated through the developer login for the provider</param>
    /// <param name="credentials">Credentials with incomplete application tokens and the application/user keys</param>
    /// <returns>Whether the user has authorised this application against the provider</returns>
    public override bool Authorise(string appId, ref UploadProviderCredential credentials)
    {
        var authoriseWindow = new AuthorizationWindow(Log, this);

        authoriseWindow.ShowDialog();
        if (authoriseWindow.DialogResult != true) return false;

        credentials.Token = authoriseWindow.AccessToken;
        return true;
    }
}
