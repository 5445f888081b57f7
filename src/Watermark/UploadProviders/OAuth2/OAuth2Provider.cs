/*
 * Shared sign-in and connect flow for OAuth2 providers. Authorise shows the sign-in window and
 * stores its token in the credential. ConnectAsync then proves that token by building the client
 * and listing the root folder. Subclasses supply the URLs, the token exchange and the client
 * build.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using log4net;
using Watermark.Views;

namespace Watermark.UploadProviders.OAuth2
{
    public abstract class OAuth2Provider : UploadProvider
    {
        public abstract string APIKey { get; }
        public abstract string ApplicationSecret { get; }

        public abstract string GetAuthoriseUri(string state, string redirectUri);
        public abstract string GetAccessToken(string state, string redirectUri, Uri url);
        public abstract bool IsRedirectOK(Uri uri);
        protected OAuth2Provider(ILog logger, IWebProxy proxy) : base(logger, proxy)
        {
        }

        #region Helpers
        protected abstract Task UpdateClientCredentials(UploadProviderCredential credential);

        /// <summary>
        /// A connection counts only if listing the root succeeds. Any exception is stored in
        /// LastConnectError and logged, and the result is false. HasConnected is set in finally, so
        /// it is false after an empty token or any failure.
        /// </summary>
        public override Task<bool> ConnectAsync(UploadProviderCredential credential)
        {
            return Task.Run(async () =>
            {
                bool status = false;
                try
                {
                    LastConnectError = null;

                    this.IsBusy = true;

                    if (String.IsNullOrEmpty(credential.Token))
                        return false;

                    await UpdateClientCredentials(credential);
                    
                    await GetFolderContentsAsync(credential);

                    status = true;

                    return true;
                }
                catch (Exception ex)
                {
                    this.LastConnectError = ex.Message;
                    Logger.Error($"{ProviderName} Access Failure", ex);
                    return false;
                }
                finally
                {
                    this.IsBusy = false;
                    credential.HasConnected = status;
                }
            });
        }

        public override bool Authorise(string uri, ref UploadProviderCredential credentials)
        {
            var authWindow = new OAuth2Window(this.Logger, this as OAuth2Provider);
            authWindow.ShowDialog();

            // A null DialogResult, as when the window is closed, counts as a cancel and leaves the
            // credential unchanged.
            if(!(authWindow.DialogResult ?? false))
                return false;

            credentials.Token = authWindow.AccessToken;
            return true;
        }
        #endregion
    }
}
