/*
 * A WPF dialog connects an upload provider using the profile's stored credential and shows the
 * provider's folders in a tree. From there the user either picks a default upload destination or
 * publishes the current image to a chosen folder. Authorise and Publish each set one mode flag,
 * prepare the destination controls and show the window modally. Once the content renders, Connect
 * runs, and after a successful connection it fills the tree's root. Child folders load lazily when
 * a node is clicked, and the OK path then publishes through a temporary file or stores the chosen
 * folder on the credential.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using Watermark.Models;
using Watermark.Properties;
using Watermark.UploadProviders;

public partial class DestinationFolderPickerWindow : System.Windows.Window
{
    /// <summary>
    /// The profile's credential for this provider. If the profile has none, a new one is created
    /// and added to the profile, so changes made here stay on the profile.
    /// </summary>
    private UploadProviderCredential _credential;
    private ILog _log;
    private readonly Profile _profile;
    /// <summary>
    /// Set only by Authorise; it makes OK store the selected folder on the credential and close the
    /// window.
    /// </summary>
    private bool _selectFolder;
    /// <summary>
    /// Set only by Publish; it shows the file-name and format panel and makes OK publish the image.
    /// </summary>
    private bool _uploadPreview;
    private readonly AppInfo _app;

    /// <summary>
    /// The window throws before building anything when the app has no current session. DataContext
    /// must be set before GetCredential, because _provider is read back from DataContext.
    /// </summary>
    public DestinationFolderPickerWindow(ILog log, UploadProvider provider, Profile profile, AppInfo app)
    {
        if (app.CurrentSession == null)
        {
            throw new System.Exception("null Profile");
        }
        InitializeComponent();
        _log = log;
        _profile = profile;
        _app = app;
        DataContext = provider;
        providerNameLabel.Content = provider.ProviderName;
        providerIcon.Icon = provider.ProviderIcon;
        _credential = GetCredential();
        // These subscriptions are removed in OnClosed, so the provider and credential stop calling
        // into the closed window.
        _credential.PropertyChanged += OnCredentialPropertyChanged;
        _provider.PropertyChanged += OnProviderPropertyChanged;
    }

    /// <summary>
    /// This is worked out from DataContext on every access rather than stored.
    /// </summary>
    private UploadProvider _provider => DataContext as UploadProvider;

    protected override void OnClosed(System.EventArgs e)
    {
        base.OnClosed(e);
        _credential.PropertyChanged -= OnCredentialPropertyChanged;
        _provider.PropertyChanged -= OnProviderPropertyChanged;
    }

    private void OnCredentialPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // The credential may raise events off the UI thread, so the work is marshalled to the
        // dispatcher, and only IsBusy changes refresh the buttons.
        Execute.RunOnDispatcher(this, () =>
        {
            if (e.PropertyName == "IsBusy")
            {
                ConfigureButtons();
            }
        });
    }

    public void Authorise()
    {
        Title = string.Format("{0} - {1} - {2}", ResourceStrings.LocalizedText102, _provider.ProviderName, _profile.Name);
        _selectFolder = true;
        // The dialog opens only when the provider supports destinations; otherwise an error box is
        // shown and the window is never displayed.
        if (ShowDestinationUploadPath())
        {
            ShowDialog();
            return;
        }
        System.Windows.MessageBox.Show(ResourceStrings.LocalizedText110, ResourceStrings.LocalizedText009, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
    }

    public void Publish()
    {
        Title = string.Format("{0} - {1} - {2}", ResourceStrings.LocalizedText108, _provider.ProviderName, _profile.Name);
        _uploadPreview = true;
        // If the provider has no destination support, no window is shown: a Yes answer publishes
        // right away through OnOkClicked with a null target.
        if (!ShowDestinationUploadPath())
        {
            if (System.Windows.MessageBoxResult.Yes == System.Windows.MessageBox.Show(string.Format(ResourceStrings.LocalizedText111, _provider.ProviderName), ResourceStrings.LocalizedText096, System.Windows.MessageBoxButton.YesNo))
            {
                OnOkClicked();
            }
            return;
        }
        ShowDialog();
    }

    protected override void OnContentRendered(System.EventArgs e)
    {
        base.OnContentRendered(e);
        // The true argument allows interactive authorisation when the stored credential fails to
        // connect.
        Connect(true);
    }

    private bool ShowDestinationUploadPath()
    {
        if (!_provider.SupportsDestination)
        {
            return false;
        }
        // Hidden rather than collapsed, so the panel keeps its layout space in folder-selection
        // mode.
        destinationPanel.Visibility = _uploadPreview ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
        // The format list shows the first element of each encoder key, and OnOkClicked matches
        // SelectedItem against these same strings.
        formatComboBox.ItemsSource = ImageCodecs.Encoders.Keys.Select(k => k.Item1).ToArray();
        formatComboBox.SelectedItem = ImageCodecs.FindDescriptionByFormatId(Settings.Default.DefaultProfileEncoder);
        destinationPathTextBox.Text = _credential.UploadDestination?.Path;
        return true;
    }

    private void OnProviderPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Any provider property change refreshes the progress bar, grid enablement and error text.
        Execute.RunOnDispatcher(this, UpdateBusyState);
    }

    /// <summary>
    /// A single button toggles the connection based on the credential's HasConnected state.
    /// </summary>
    private void Button_Connect_Click(object sender, System.Windows.RoutedEventArgs rs)
    {
        if (_credential.HasConnected)
        {
            Disconnect();
            return;
        }
        Connect(true);
    }

    private void Button_Cancel_Click(object sender, System.Windows.RoutedEventArgs rs)
    {
        Close();
    }

    private void Button_OK_Click(object sender, System.Windows.RoutedEventArgs rs)
    {
        OnOkClicked();
    }

    private void OnOkClicked()
    {
        try
        {
            UploadMetadata target = null;
            // When destinations are supported, a tree node must be selected and its DataContext
            // supplies the target. Otherwise target stays null.
            if (_provider.SupportsDestination)
            {
                if (folderTree.SelectedItem == null)
                {
                    System.Windows.MessageBox.Show(ResourceStrings.LocalizedText077, ResourceStrings.LocalizedText009, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    return;
                }
                target = (UploadMetadata)((TreeViewItem) folderTree.SelectedItem).DataContext;
            }
            if (_uploadPreview)
            {
                FileInfo file = null;
                // In publish mode this needs a name, a selected format, and, if the name has an
                // extension, an extension that some encoder lists. The FileInfo is created inside
                // the third clause.
                if (string.IsNullOrEmpty(fileNameTextBox.Text)
                    || formatComboBox.SelectedIndex < 0
                    || (!string.IsNullOrEmpty((file = new FileInfo(fileNameTextBox.Text)).Extension) && !IsEncodingSupported(file.Extension)))
                {
                    System.Windows.MessageBox.Show(string.Format("{0}", ResourceStrings.LocalizedText080), ResourceStrings.LocalizedText009, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    fileNameTextBox.Focus();
                    return;
                }
                // Reaching here means the first two clauses were false, so the third clause ran
                // and file is set. For example, "photo" with a selected encoder whose first
                // extension is "png" becomes "photo.png".
                if (string.IsNullOrEmpty(file.Extension))
                {
                    file = new FileInfo(string.Format("{0}.{1}", fileNameTextBox.Text, ImageCodecs.Encoders.First(encoder => encoder.Key.Item1 == (string)formatComboBox.SelectedItem).Value.First()));
                }
                PublishFile(target, file);
            }
            if (_selectFolder)
            {
                _credential.UploadDestination = target;
                Close();
            }
        }
        catch (System.Exception e)
        {
            Execute.ShowErrorDialog(this, e, null);
        }
    }

    /// <summary>
    /// Runs as async void, so OnOkClicked returns before publishing finishes and any failures are
    /// shown here. The window closes whether publishing succeeded or failed.
    /// </summary>
    private async void PublishFile(UploadMetadata e, FileInfo f)
    {
        // GetTempFileName creates an empty file, which is then renamed so it ends with the chosen
        // extension before the processor saves into it.
        var tempFile = Path.GetTempFileName();
        try
        {
            var tempFileWithExtension = string.Format("{0}{1}", tempFile, f.Extension);
            File.Move(tempFile, tempFileWithExtension);
            // Pointing tempFile at the renamed path lets the finally block delete the right file.
            // If Move throws, the original temp file is deleted instead.
            tempFile = tempFileWithExtension;
            _app.Processor.Save(tempFile);
            var publishTask = _provider.PublishFileAsync(_credential, e, f.Name, tempFile, true);
            // The buttons are refreshed after the publish task starts, so they reflect the
            // provider's busy state while the upload runs.
            ConfigureButtons();
            await publishTask;
        }
        catch (System.Exception ex)
        {
            Execute.ShowErrorDialog(this, ex, null);
        }
        finally
        {
            if (File.Exists(tempFile))
            {
                File.Delete(tempFile);
            }
        }
        Close();
    }

    private bool IsEncodingSupported(string ext)
    {
        if (string.IsNullOrEmpty(ext))
        {
            return false;
        }
        // All dots are removed before a case-insensitive match. For example, ".JPG" becomes "JPG",
        // which matches an encoder listing "jpg".
        return ImageCodecs.Encoders.Any(encoder => encoder.Value.Any(name => name.Equals(ext.Replace(".", string.Empty), StringComparison.InvariantCultureIgnoreCase)));
    }

    private UploadProviderCredential GetCredential()
    {
        var credential = _profile.GetCredential(_provider);
        if (credential == null)
        {
            credential = new UploadProviderCredential(_provider);
            _profile.UploadProviderCredentials.Add(credential);
        }
        return credential;
    }

    private void OnClosing(object sender, CancelEventArgs e)
    {
        // The window cannot close while the provider reports it is busy.
        e.Cancel = _provider.IsBusy;
    }

    private void TreeView_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        var item = folderTree.SelectedItem as TreeViewItem;
        if (item == null)
        {
            return;
        }
        // Clearing the loaded flag forces a double click to fetch the node's children again.
        item.Tag = false;
        LoadFolderTree(item);
    }

    private void TreeView_SingleClick(object sender, MouseButtonEventArgs e)
    {
        var item = folderTree.SelectedItem as TreeViewItem;
        if (item == null)
        {
            return;
        }
        // Tag is null for nodes that were never loaded, and GetValueOrDefault treats null as not
        // loaded.
        var loaded = (bool?)item.Tag;
        if (loaded.GetValueOrDefault())
        {
            return;
        }
        LoadFolderTree(item);
    }

    private void OnTreeViewSelectionChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> eo)
    {
        var item = folderTree.SelectedItem as TreeViewItem;
        // The path box shows the selected folder's path, or is empty when there is no selection or
        // metadata.
        destinationPathTextBox.Text = item == null || item.DataContext == null ? string.Empty : ((UploadMetadata)item.DataContext).Path;
    }

    private async void Connect(bool e)
    {
        try
        {
            ConfigureButtons();
            // The first attempt uses the stored credential as it stands.
            var connectTask = _provider.ConnectAsync(_credential);
            ConfigureButtons();
            var auth = await connectTask;
            // With interactive authorisation allowed, a failed first connect calls Authorise,
            // which may replace _credential through ref. If Authorise returns false, the method
            // stops without loading the tree.
            if (e && !auth && !_provider.Authorise(_credential.Uri, ref _credential))
            {
                return;
            }
            // A second connect runs even after a successful first one, and only its result decides
            // whether the root is loaded.
            connectTask = _provider.ConnectAsync(_credential);
            ConfigureButtons();
            auth = await connectTask;
            if (auth)
            {
                LoadFolderTree(null);
            }
        }
        catch (System.Exception e2)
        {
            Execute.ShowErrorDialog(this, e2, null);
        }
        finally
        {
            ConfigureButtons();
        }
    }

    private async void Disconnect()
    {
        try
        {
            // The credential is fetched fresh from the profile, deauthorised by ref, and has its
            // stored destination cleared.
            var credential = GetCredential();
            await _provider.Deauthorise(ref credential);
            credential.UploadDestination = null;
        }
        catch (System.Exception e)
        {
            Execute.ShowErrorDialog(this, e, null);
        }
        finally
        {
            ConfigureButtons();
        }
    }

    private void UpdateBusyState()
    {
        if (_credential == null)
        {
            return;
        }
        // While the provider is busy, the whole grid is disabled and the progress bar is shown.
        busyProgressBar.Visibility = _provider.IsBusy ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
        mainGrid.IsEnabled = !_provider.IsBusy;
        connectErrorLabel.Content = _provider.LastConnectError;
    }

    private void ConfigureButtons()
    {
        Execute.RunOnDispatcher(this, () =>
        {
            connectButton.IsEnabled = !_provider.IsBusy;
            connectButton.Content = _credential.HasConnected ? ResourceStrings.LocalizedText007 : ResourceStrings.LocalizedText001;
            connectionStatusLabel.Content = _credential.HasConnected ? ResourceStrings.LocalizedText002 : ResourceStrings.NotConnected;
            // The tree is shown only when the credential is connected and the provider supports
            // destinations. Clearing it on disconnect makes the next load rebuild the root node.
            folderTree.Visibility = _credential.HasConnected && _provider.SupportsDestination ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            if (!_credential.HasConnected)
            {
                folderTree.Items.Clear();
            }
        });
    }

    /// <summary>
    /// A null item means the root. The root node is created from _provider.Root whenever the tree
    /// is empty.
    /// </summary>
    private async void LoadFolderTree(TreeViewItem item)
    {
        try
        {
            if (!folderTree.HasItems)
            {
                var root = new TreeViewItem();
                root.Header = _provider.Root.Name;
                root.DataContext = _provider.Root;
                folderTree.Items.Add(root);
            }
            var tvi = item ?? (TreeViewItem) folderTree.Items[0];
            // The node is marked loaded before the fetch, so a single click during loading does
            // not start a second fetch for it.
            tvi.Tag = true;
            try
            {
                try
                {
                    var folders = await _provider.GetFolderContentsAsync(_credential, tvi.DataContext as UploadMetadata);
                    // The existing children are replaced, and only entries flagged IsFolder become
                    // child nodes.
                    tvi.Items.Clear();
                    using (var fol = folders.GetEnumerator())
                    {
                        while (fol.MoveNext())
                        {
                            var newIndex = fol.Current;
                            if (newIndex.IsFolder)
                            {
                                var ti = new TreeViewItem();
                                ti.Header = newIndex.Name;
                                ti.DataContext = newIndex;
                                tvi.Items.Add(ti);
                            }
                        }
                    }
                    tvi.ExpandSubtree();
                }
                catch
                {
                    throw;
                }
            }
            finally
            {
                // The buttons are refreshed whether or not the fetch succeeds. Errors are passed
                // to the outer catch, which shows an error dialog.
                ConfigureButtons();
            }
        }
        catch (System.Exception e)
        {
            Execute.ShowErrorDialog(this, e, null);
        }
    }
}
