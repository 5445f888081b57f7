/*
 * Runs an OAuth2 authorisation inside an embedded browser. Once the window has rendered, it builds
 * a local redirect URI and navigates to the provider's authorise URI. It then watches navigations
 * for that redirect. When the redirect arrives, the provider checks it and exchanges it for an
 * access token, and the window closes with a result that depends on whether a token came back. The
 * same random state string and redirect URI are passed to both provider calls.
 */
using System;
using System.Windows.Navigation;
using log4net;
using Watermark.Models;
using Watermark.UploadProviders.OAuth2;

namespace Watermark.Views
{
    /// <summary>
    /// Interaction logic for OAuth2Window.xaml
    /// </summary>
    public partial class OAuth2Window
    {
        private readonly ILog _logger;
        private readonly OAuth2Provider _provider;
        private readonly string _state;

        private string _redirectUri;

        public OAuth2Window(ILog logger, OAuth2Provider provider)
        {
            InitializeComponent();

            // A fresh state value is made for each window, formatted as 32 hex digits without
            // hyphens, and the token exchange sends it again.
            _state = Guid.NewGuid().ToString("N");
            _logger = logger;
            _provider = provider;

            Title = WApp.AppName + " - " + provider.ProviderName;
        }

        public string AccessToken { get; private set; }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);

            _logger.Info(_provider.ProviderName + ": Starting OAuth2 Authorisation.");
            _redirectUri = "http://localhost/" + WApp.AppName.Replace(" ", string.Empty) + "/" +
                           _provider.ProviderGuid.ToString("N");

            var uri = _provider.GetAuthoriseUri(_state, _redirectUri);
            _logger.Info(_provider.ProviderName + ": Authorise Uri: '" + uri + "'.");
            wbAuth.Navigate(uri);
        }

        private void WebBrowser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            // Any navigation that does not start with the redirect URI (compared
            // case-insensitively) goes ahead normally, so only the redirect is intercepted.
            if (!e.Uri.ToString().StartsWith(_redirectUri, StringComparison.OrdinalIgnoreCase)) return;

            try
            {
                if (_provider.IsRedirectOK(e.Uri))
                {
                    _logger.Info(_provider.ProviderName + ": OAuth2 Granted. Retrieving access token.");
                    AccessToken = _provider.GetAccessToken(_state, _redirectUri, e.Uri);

                    // A null or empty token counts as failure.
                    DialogResult = !string.IsNullOrEmpty(AccessToken);
                }
            }
            catch (Exception ex)
            {
                DialogResult = false;
                _logger.Error("OAuth2 Response Error!", ex);
            }
            finally
            {
                // Whatever the outcome, the browser is cleared, the redirect navigation is
                // cancelled and the window closes. A redirect that IsRedirectOK rejects leaves
                // DialogResult unset.
                wbAuth.Navigate("about:blank");

                e.Cancel = true;
                Close();
            }
        }
    }
}
