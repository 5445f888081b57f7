/*
 * Lets the user connect a profile's upload provider, browse its folders, and then either store the
 * chosen folder as the profile's upload destination or upload the current preview image there. The
 * constructor finds or creates the profile's credential for the provider. SetupProvider or
 * UploadPreview then sets the mode flag and shows the dialog. Once content is rendered, Connect
 * runs, authorises if needed, and loads the root folder. Property changes on the provider and the
 * credential are run through Dispatch to update the busy, error and connection display. Folder
 * nodes load their children lazily, and a node's Tag set to true marks it as already loaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FontAwesome.WPF;
using log4net;
using Watermark.I8n;
using Watermark.Lib;
using Watermark.Models;
using Watermark.Processing;
using Watermark.UploadProviders;

namespace Watermark.Views
{
    /// <summary>
    ///     Interaction logic for UploadBrowserWindow.xaml
    /// </summary>
    public partial class UploadBrowserWindow
    {
        /// <summary>
        /// The profile's credential for this provider, from GetCredential; Authorise may replace it
        /// through the ref parameter in Connect.
        /// </summary>
        private UploadProviderCredential _credential;
        private ILog _logger;
        private readonly Profile _profile;
        /// <summary>
        /// Set by SetupProvider; makes Confirm store the selected folder as the credential's
        /// destination and close.
        /// </summary>
        private bool _selectFolder;
        /// <summary>
        /// Set by UploadPreview; makes InitUploadBrowser show the file grid and Confirm publish the
        /// preview image.
        /// </summary>
        private bool _uploadPreview;
        private readonly WApp _wApp;

        public UploadBrowserWindow(ILog logger, IUploadProvider provider, Profile profile,
            WApp wApp)
        {
            // A current session is a precondition for opening this window at all.
            if (wApp.CurrentSession == null) throw new Exception("App Current Session is null!");

            InitializeComponent();

            _logger = logger;
            _profile = profile;
            _wApp = wApp;

            // The Provider property reads this back, so every method sees whatever provider is the
            // DataContext.
            DataContext = provider;

            lblStatus.Content = provider.ProviderName;
            faIcon.Icon = provider.ProviderIcon;
            // This is subscribed before _credential is assigned, which is why
            // Provider_PropertyChanged checks _credential for null.
            Provider.PropertyChanged += Provider_PropertyChanged;
            // If the profile has no credential for this provider, GetCredential adds a new one, so
            // the profile changes just by opening this window.
            _credential = GetCredential();
            _credential.PropertyChanged += _credential_PropertyChanged;
        }

        private IUploadProvider Provider
        {
            get { return DataContext as IUploadProvider; }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // The provider and the credential outlive the window, so their handlers are removed.
            Provider.PropertyChanged -= Provider_PropertyChanged;
            _credential.PropertyChanged -= _credential_PropertyChanged;
        }

        /// <summary>
        /// Only a change of HasConnected refreshes the status; other credential properties are
        /// ignored here.
        /// </summary>
        private void _credential_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.Dispatch(() =>
            {
                switch (e.PropertyName)
                {
                    case "HasConnected":
                    {
                        RefreshStatus();
                        break;
                    }
                }
            });
        }

        public void SetupProvider()
        {
            Title = Strings.Setup + " " + Provider.ProviderName + " (" + _profile.Name + ")";
            _selectFolder = true;
            if (InitUploadBrowser())
                ShowDialog();
            else
            {
                // Providers without destination support cannot be set up here, so an error is
                // shown instead of the dialog.
                MessageBox.Show(Strings.UploadProviderErrorSetup, Strings.Error, MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        public void UploadPreview()
        {
            Title = Strings.UploadImagePreview + " " + Provider.ProviderName + " (" + _profile.Name + ")";
            _uploadPreview = true;
            if (InitUploadBrowser())
                ShowDialog();
            else
            {
                // Without destination support, no dialog is shown; the user is asked Yes/No and
                // Confirm runs directly on Yes.
                if (MessageBoxResult.Yes ==
                    MessageBox.Show(string.Format(Strings.UploadProviderPromptUpload, Provider.ProviderName),
                        Strings.PromptTitleUpload, MessageBoxButton.YesNo))
                    Confirm();
            }
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            // Connecting only after rendering keeps the window on screen while the connection and
            // any authorisation run.
            Connect(true);
        }

        private bool InitUploadBrowser()
        {
            // The return value is false and no control is touched when the provider has no
            // destinations.
            if (!Provider.SupportsDestination)
                return false;

            gdFile.Visibility = _uploadPreview ? Visibility.Visible : Visibility.Hidden;
            // Each format key is a tuple whose first item is the description shown in the combo
            // box.
            cmbFormat.ItemsSource =
ImageIO.SupportedEncoderImageFormats.Keys.Select(k => k.Item1).ToArray();
            cmbFormat.SelectedItem = ImageIO.EncoderGuidToFormatDescription(
                Properties.Settings.Default.DefaultProfileEncoder);
            // The path of a previously saved destination is shown, or nothing when none is stored.
            txtPath.Text = _credential.UploadDestination == null ? null : _credential.UploadDestination.Path;
            return true;
        }

        private void Provider_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.Dispatch(() =>
            {
                if (_credential == null) return;
                // Any provider property change refreshes these three, so busy state and the last
                // error stay in step.
                pbMain.Visibility = Provider.IsBusy ? Visibility.Visible : Visibility.Hidden;
                gdMain.IsEnabled = !Provider.IsBusy;
                lblError.Content = Provider.LastConnectError;
            });
        }

        private void btnConnectDisconnect_Click(object sender, RoutedEventArgs e)
        {
            // The button toggles between the two states according to the credential's
            // HasConnected.
            if (_credential.HasConnected)
                Disconnect();
            else
                Connect(true);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            Confirm();
        }

        private void Confirm()
        {
            try
            {
                UploadMetadata meta = null;
                // A selected tree node is required only for destination-supporting providers;
                // otherwise meta stays null.
                if (Provider.SupportsDestination)
                {
                    if (tvFolders.SelectedItem == null)
                    {
                        MessageBox.Show(Strings.PromptErrorSelectNode, Strings.Error, MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return;
                    }
                    meta = (UploadMetadata) ((TreeViewItem) tvFolders.SelectedItem).DataContext;
                }

                // Check if this is an upload request rather then setup
                if (_uploadPreview)
                {
                    FileInfo file;
                    // A name is rejected when it is empty, when no format is chosen, or when it
                    // has an extension that no encoder supports. "photo.png" passes if png is
                    // supported, "photo.abc" fails, and "photo" passes and gets an extension
                    // below.
                    if (string.IsNullOrEmpty(txtFilename.Text) || cmbFormat.SelectedIndex < 0 ||
                        (!string.IsNullOrEmpty((file = new FileInfo(txtFilename.Text)).Extension) &&
                         !ValidExtension(file.Extension)))
                    {
                        MessageBox.Show(Strings.PromptErrorUploadPreviewFilename ?? "", Strings.Error,
                            MessageBoxButton.OK, MessageBoxImage.Error);
                        txtFilename.Focus();
                        return;
                    }

                    // With no extension the chosen format's first extension is appended, e.g. "shot"
                    // with "JPEG" becomes "shot.JPG".
                    if (string.IsNullOrEmpty(file.Extension))
                        file = new FileInfo(string.Format("{0}.{1}", txtFilename.Text, ImageIO.SupportedEncoderImageFormats.First(f => f.Key.Item1 == (string) cmbFormat.SelectedItem).Value.First()));

                    // This is async void, so Confirm carries on at its first await; the window
                    // closes itself once publishing ends.
                    PublishPreviewAndClose(meta, file);
                }
                if (_selectFolder)
                {
                    // Meta is null for providers without destination support, which clears any
                    // stored destination.
                    _credential.UploadDestination = meta;
                    Close();
                }
            }
            catch (Exception ex)
            {
                this.DisplayException(ex);
            }
        }

        private async void PublishPreviewAndClose(UploadMetadata meta, FileInfo file)
        {
            // GetTempFileName creates an empty file, and tmpFile always holds whichever path
            // currently exists, so the finally block deletes the original file if Move fails and
            // the renamed one otherwise.
            var tmpFile = Path.GetTempFileName();
            try
            {
                // Yes it's horrible but the Image class dies otherwise
                var dest = tmpFile + file.Extension;
                File.Move(tmpFile, dest);
                tmpFile = dest;

                _wApp.Processor.SavePreviewImage(tmpFile);
                // file.Name becomes the remote name, while tmpFile is the local source just
                // written with the preview.
                Task task = Provider.PublishFileAsync(_credential, meta, file.Name, tmpFile, true);
                // Refreshing after the task starts and before the await lets the status reflect
                // the provider's busy state.
                RefreshStatus();
                await task;
            }
            catch (Exception ex)
            {
                this.DisplayException(ex);
            }
            finally
            {
                if (File.Exists(tmpFile))
                    File.Delete(tmpFile);
            }

            // The window closes whether publishing succeeded or an error was shown.
            Close();
        }


        private async void Connect(bool beginAuth)
        {
            try
            {
                RefreshStatus();
                // The first attempt uses the existing credential; its result only decides whether
                // to authorise.
                Task<bool> task = Provider.ConnectAsync(_credential);
                RefreshStatus();
                bool connectResult = await task;

                if (beginAuth && !connectResult)
                {
                    // Authorise may replace _credential through ref; when it returns false, no
                    // further connection is tried.
                    if (!Provider.Authorise(_credential.Uri, ref _credential))
                        return;
                }

                // A second connect always follows, even when the first succeeded, and only its
                // result decides whether the root folder is loaded.
                task = Provider.ConnectAsync(_credential);
                RefreshStatus();
                connectResult = await task;

                if (connectResult)
                {
                    // A null parent means the root, which PopulateFolderNode creates when the tree
                    // is empty.
                    PopulateFolderNode(null);
                }
            }
            catch (Exception ex)
            {
                this.DisplayException(ex);
            }
            finally
            {
                RefreshStatus();
            }
        }

        private void RefreshStatus()
        {
            this.Dispatch(() =>
            {
                // The connect button is disabled while the provider is busy, and its text matches
                // the connection state.
                btnConnectDisconnect.IsEnabled = !Provider.IsBusy;
                btnConnectDisconnect.Content = (_credential.HasConnected ? Strings.Disconnect : Strings.Connect);
                lblConnectionStatus.Content = (_credential.HasConnected ? Strings.Connected : Strings.Disconnected);
                tvFolders.Visibility = _credential.HasConnected && Provider.SupportsDestination
                    ? Visibility.Visible
                    : Visibility.Hidden;
                if (!_credential.HasConnected)
                    tvFolders.Items.Clear();
            });
        }

        private async void Disconnect()
        {
            try
            {
                // The credential is looked up again from the profile and deauthorised by ref, and
                // then its destination is cleared.
                var cred = GetCredential();
                await Provider.Deauthorise(ref cred);
                cred.UploadDestination = null;
            }
            catch (Exception ex)
            {
                this.DisplayException(ex);
            }
            finally
            {
                RefreshStatus();
            }
        }

        /// <summary>
        ///     Controls valid extensions for saving an uploaded file
        /// </summary>
        private bool ValidExtension(string extn)
        {
            // Dots are stripped and the rest is compared case-insensitively with every format's
            // extensions, so ".PNG" matches "png".
            return !string.IsNullOrEmpty(extn) &&
                   ImageIO.SupportedEncoderImageFormats.Any(
                       t => t.Value.Any(v => v.Equals(extn.Replace(".", string.Empty), StringComparison.InvariantCultureIgnoreCase)));
        }

        private UploadProviderCredential GetCredential()
        {
            UploadProviderCredential cred =
                _profile.GetCredential(Provider);
            // A missing credential is created and added to the profile's list, so later calls find
            // the same one.
            if (cred == null)
            {
                cred = new UploadProviderCredential(Provider);
                _profile.UploadProviderCredentials.Add(cred);
            }
            return cred;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Keep the window open while the provider is busy
            e.Cancel = Provider.IsBusy;
        }

        private void tvFolders_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click forces a reload: resetting Tag to false lets the node fetch its
            // children again.
            var selected = (tvFolders.SelectedItem as TreeViewItem);
            if (selected == null)
                return;
            selected.Tag = false;
            PopulateFolderNode(selected);
        }
        private void tvFolders_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var selected = (tvFolders.SelectedItem as TreeViewItem);
            if (selected == null)
                return;
            // A Tag of null or false means the node's children have not been loaded; a true Tag
            // skips the fetch.
            if (selected.Tag != null && (bool)selected.Tag)
                return;
            PopulateFolderNode(tvFolders.SelectedItem as TreeViewItem);
        }

        private void tvFolders_SelectedItemChanged(object sender,
            RoutedPropertyChangedEventArgs<object> e)
        {
            var selected = (tvFolders.SelectedItem as TreeViewItem);
            // The path box follows the selected node's metadata, and is empty when nothing is
            // selected.
            txtPath.Text = selected != null && selected.DataContext != null
                ? ((UploadMetadata) selected.DataContext).Path
                : string.Empty;
        }

        private async void PopulateFolderNode(TreeViewItem parent)
        {
            try
            {
                // The root node is created from Provider.Root only when the tree is empty, for
                // example after a disconnect cleared it.
                if (!tvFolders.HasItems)
                {
                    var tvi = new TreeViewItem
                    {
                        Header = Provider.Root.Name,
                        DataContext = Provider.Root
                    };
                    tvFolders.Items.Add(tvi);
                }

                var target = (parent ?? (TreeViewItem) tvFolders.Items[0]);
                // Marking the node before the await stops repeated clicks from starting more loads
                // while one runs; a failed load stays marked, so only a double-click retries it.
                target.Tag = true;
                IEnumerable<UploadMetadata> contents = null;
                try
                {

                    contents =
                        await Provider.GetFolderContentsAsync(_credential, target.DataContext as UploadMetadata);
                    // Old children are cleared only after the new contents arrive, so they stay
                    // visible while loading.
                    target.Items.Clear();

                    foreach (UploadMetadata content in contents)
                    {
                        // Only folders become nodes; files in the listing are skipped.
                        if (content.IsFolder)
                            target.Items.Add(new TreeViewItem
                            {
                                Header = content.Name,
                                DataContext = content
                            });
                    }

                    target.ExpandSubtree();
                }
                catch
                {
                    // The rethrow lets the outer handler show the error after the finally block
                    // has refreshed the status.
                    throw;
                }
                finally
                {
                    RefreshStatus();
                }
            }
            catch (Exception ex)
            {
                this.DisplayException(ex);
            }
        }
    }
}
