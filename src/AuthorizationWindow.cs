/*
 * Runs a provider's sign-in page in an embedded browser and captures an access token. After the
 * content renders, it builds a redirect URI, gets a login URL from the provider and navigates to
 * it. The navigation handler watches for that redirect, has the provider exchange it for a token,
 * and closes the window with a result.
 */
using log4net;
using System;
using System.Windows;
using System.Windows.Navigation;

public partial class AuthorizationWindow : Window
{
    private readonly ILog log;
    private readonly CloudUploadProvider provider;
    /// <summary>
    /// Generated once per window, and the same value is passed to BuildLoginUrl and
    /// RequestAccessToken so both calls share it.
    /// </summary>
    private readonly string state = Guid.NewGuid().ToString(Module1.ao<string>(2097674021u));
    private string redirectUri;

    public AuthorizationWindow(ILog log, CloudUploadProvider provider)
    {
        InitializeComponent();
        this.log = log;
        this.provider = provider;
        Title = string.Format(Module1.aq<string>(2381274112u), AppInfo.AppName, provider.ProviderName);
    }

    public string AccessToken { get; private set; }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);

        log.Info(string.Format(Module1.at<string>(1125463485u), provider.ProviderName));
        // Built from the app name with one substring removed, plus the provider GUID. It is stored
        // because Browser_Navigating checks every navigation against it.
        redirectUri = string.Format(Module1.ao<string>(2402711029u), AppInfo.AppName.Replace(Module1.ar<string>(1691039689u), string.Empty), provider.ProviderGuid.ToString(Module1.aq<string>(3730554234u)));
        var loginUrl = provider.BuildLoginUrl(state, redirectUri);
        log.Info(string.Format(Module1.at<string>(1562414730u), provider.ProviderName, loginUrl));

        browser.Navigate(loginUrl);
    }

    private void Browser_Navigating(object sender, NavigatingCancelEventArgs e)
    {
        // Navigations that don't start with the redirect prefix (ignoring case) go ahead normally.
        if (!e.Uri.ToString().StartsWith(redirectUri, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            if (provider.IsRedirectUri(e.Uri))
            {
                log.Info(string.Format(Module1.ao<string>(1041978294u), provider.ProviderName));
                AccessToken = provider.RequestAccessToken(state, redirectUri, e.Uri);
                // True only when a non-empty token came back.
                DialogResult = !string.IsNullOrEmpty(AccessToken);
            }
        }
        catch (Exception ex)
        {
            DialogResult = false;
            log.Error(Module1.ao<string>(2065656691u), ex);
        }
        finally
        {
            // Any prefix match ends the dialog: the browser navigates away, the redirect is
            // cancelled and the window closes. This happens even when IsRedirectUri rejects the
            // URI and DialogResult stays unset.
            browser.Navigate(Module1.ao<string>(1740536154u));
            e.Cancel = true;
            Close();
        }
    }
}
