/*
 * Handles the main window's session commands: saving, the recent-files list, opening, new
 * sessions, folder import and window shutdown. ConfirmDiscardChanges and ConfirmCloseSession work
 * as a pair. The first asks only when the session is dirty, a Yes leads to the second, which
 * saves, and a failed save stops the calling action. Settings.Default.UserRecentFiles is state
 * shared by AddRecentFile, RemoveRecentFile and RebuildRecentFilesMenu. It is kept newest first,
 * and the rebuild trims it, mirrors it as menu items and persists it.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Extensions;
using Watermark;
using Watermark.Helpers;
using Watermark.Models;

public partial class MainWindow2 : Window, INotifyPropertyChanged
{
    #region File - Save

    /// <summary>
    /// Saves the session and returns true only when that went ahead. A false result tells callers
    /// to stop what they were doing.
    /// </summary>
    private bool ConfirmCloseSession(bool saveAs)
    {
        try
        {
            // When ConfigureLayer(null) is false and at least 21 days have passed since the first
            // run, nothing is saved. The user gets a yes/no question, Yes opens the purchase link,
            // and both answers return false.
            if (!WatermarkService.ConfigureLayer(null) && WatermarkService.GetDaysSinceFirstRun() >= 21d)
            {
                if (MessageBoxResult.Yes != MessageBox.Show(string.Format(ResourceStrings.LocalizedText099, AppInfo.AppName), ResourceStrings.LocalizedText103, MessageBoxButton.YesNo, MessageBoxImage.Question))
                {
                    return false;
                }
                MessageBoxExtensions.OpenFile(AppInfo.AppLinkAppPurchaseUrl);
                return false;
            }

            // A save dialog appears when the session has no path yet or for Save As. Otherwise the
            // session is written to its known path.
            if (string.IsNullOrEmpty(WApp.CurrentSessionPath) || saveAs)
            {
                // Display a save file dialog
                CloseSessionState state = new CloseSessionState();
                state.Owner = this;
                state.Dialog = CreateSessionSaveDialog();
                state.Dialog.FileName = WApp.CurrentSessionPath;
                // FileOk fires before the dialog closes and can cancel it. The state object's
                // handler is where the chosen file is acted on.
                state.Dialog.FileOk += new CancelEventHandler(state.OnFileOk);

                bool? result = state.Dialog.ShowDialog();
                // GetValueOrDefault turns a null result into false, so a closed or cancelled
                // dialog returns false.
                if (!result.GetValueOrDefault())
                {
                    return false;
                }
            }
            else
            {
                WApp.SaveSession();
            }

            // Whatever path the session holds after saving goes to the top of the recent list.
            AddRecentFile(WApp.CurrentSessionPath);
            return true;
        }
        catch (Exception ex)
        {
            // Errors are shown to the user and turned into false, so the caller's action is
            // abandoned.
            MessageBoxExtensions.ShowErrorDialog(this, ex, ResourceStrings.LocalizedText076);
            return false;
        }
    }

    #endregion

    #region Open - Recent Used

    /// <summary>
    /// Moves the path to the front without duplicating it. For example, [a, b, c] plus b becomes
    /// [b, a, c]. A null list is created first.
    /// </summary>
    private void AddRecentFile(string path)
    {
        if (Watermark.Properties.Settings.Default.UserRecentFiles == null)
        {
            Watermark.Properties.Settings.Default.UserRecentFiles = new StringCollection();
        }
        if (Watermark.Properties.Settings.Default.UserRecentFiles.Contains(path))
        {
            Watermark.Properties.Settings.Default.UserRecentFiles.Remove(path);
        }
        Watermark.Properties.Settings.Default.UserRecentFiles.Insert(0, path);
        RebuildRecentFilesMenu();
    }

    /// <summary>
    /// The menu is rebuilt only when the path was actually in the list.
    /// </summary>
    private void RemoveRecentFile(string path)
    {
        if (Watermark.Properties.Settings.Default.UserRecentFiles == null)
        {
            return;
        }
        if (Watermark.Properties.Settings.Default.UserRecentFiles.Contains(path))
        {
            Watermark.Properties.Settings.Default.UserRecentFiles.Remove(path);
            RebuildRecentFilesMenu();
        }
    }

    /// <summary>
    /// Rebuilds the recent-files menu from settings, trims the list to RecentFileCount, and saves
    /// the settings.
    /// </summary>
    private void RebuildRecentFilesMenu()
    {
        try
        {
            // Clear the menu
            RecentFilesMenu.Items.Clear();
            if (Watermark.Properties.Settings.Default.UserRecentFiles == null)
            {
                return;
            }

            // The oldest entries are dropped from the end. For example, 7 paths with
            // RecentFileCount 5 loses the last two.
            while (Watermark.Properties.Settings.Default.UserRecentFiles.Count > Watermark.Properties.Settings.Default.RecentFileCount)
            {
                Watermark.Properties.Settings.Default.UserRecentFiles.RemoveAt(Watermark.Properties.Settings.Default.UserRecentFiles.Count - 1);
            }

            // Add items
            foreach (string path in Watermark.Properties.Settings.Default.UserRecentFiles)
            {
                MenuItem fileItem = new MenuItem();
                // The header holds the raw path, and OnRecentFileClick reads it back from there.
                fileItem.Header = path;
                fileItem.Height = RecentFilesMenu.Height;
                fileItem.Click += new RoutedEventHandler(OnRecentFileClick);
                RecentFilesMenu.Items.Add(fileItem);
            }

            // Persists the trimmed list. This is skipped when the list is null, because of the
            // early return.
            MainApplication.SaveSettings();
        }
        finally
        {
            // Running in finally covers both the early return and an exception: the menu and its
            // separator are hidden whenever no items were added.
            RecentFilesMenu.Visibility = RecentFilesMenu.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            RecentFilesSeparator.Visibility = RecentFilesMenu.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// An existing file is loaded. For a missing one, the user is offered removal from the list,
    /// with Yes as the default. Failures are shown and logged, not rethrown.
    /// </summary>
    private void OpenRecentFile(string path)
    {
        try
        {
            if (MessageBoxExtensions.IsExistingFilePath(path))
            {
                LoadSession(path);
                return;
            }

            if (MessageBoxResult.Yes == MessageBox.Show(string.Format(ResourceStrings.LocalizedText085, path), ResourceStrings.LocalizedText092, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes))
            {
                RemoveRecentFile(path);
            }
        }
        catch (Exception ex)
        {
            MessageBoxExtensions.ShowErrorDialog(this, ex, ResourceStrings.LocalizedText075);
            MainApplication.Logger.Error("Failed to open recent file.", ex);
        }
    }

    private void OpenMostRecentFile()
    {
        if (Watermark.Properties.Settings.Default.UserRecentFiles == null || Watermark.Properties.Settings.Default.UserRecentFiles.Count < 1)
        {
            return;
        }
        // Index 0 is the most recent file because AddRecentFile inserts at the front.
        OpenRecentFile(Watermark.Properties.Settings.Default.UserRecentFiles[0]);
    }

    // File \ Recent \ *clicked*
    private void OnRecentFileClick(object sender, RoutedEventArgs e)
    {
        // The click is abandoned only when the user chose to save and the save failed. Answering
        // No, or having a clean session, goes straight to opening.
        if (ConfirmDiscardChanges(ResourceStrings.SaveChangesPrompt) && !ConfirmCloseSession(false))
        {
            return;
        }

        string path = ((MenuItem)sender).Header.ToString();
        OpenRecentFile(path);
    }

    #endregion

    /// <summary>
    /// Returns true only for a dirty session where the user answers Yes, which callers treat as
    /// "save first". A clean session returns false with no prompt.
    /// </summary>
    private bool ConfirmDiscardChanges(string message)
    {
        if (!WApp.SessionDirty)
        {
            return false;
        }
        return MessageBoxResult.Yes == MessageBox.Show(message, ResourceStrings.LocalizedText095, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
    }

    #region Import

    private void OnNewSessionClick(object sender, RoutedEventArgs e)
    {
        NewSessionState state = new NewSessionState();
        state.Owner = this;
        state.Dialog = CreateImageOpenDialog();
        state.Dialog.Multiselect = true;
        state.Dialog.FileName = null;
        state.Dialog.FileOk += new CancelEventHandler(state.OnFileOk);
        // The ShowDialog result is ignored; all work happens in the state object's FileOk handler.
        state.Dialog.ShowDialog();
    }

    private void OnOpenFolderClick(object sender, RoutedEventArgs e)
    {
        using (System.Windows.Forms.FolderBrowserDialog dialog = CreateFolderBrowserDialog())
        {
            dialog.SelectedPath = null;
            // Only Cancel stops the import; any other result imports the chosen path.
            if (System.Windows.Forms.DialogResult.Cancel == dialog.ShowDialog())
            {
                return;
            }

            WApp.CurrentSession.ImportFolder(dialog.SelectedPath);
            RemoveMissingGridItems();
        }
    }

    /// <summary>
    /// Selects the last ProfileGrid row when the grid has rows but nothing is selected. Otherwise
    /// it does nothing.
    /// </summary>
    private void RemoveMissingGridItems()
    {
        if (ProfileGrid.Items.Count > 0 && ProfileGrid.SelectedItem == null)
        {
            ProfileGrid.SelectedItem = ProfileGrid.Items.GetItemAt(ProfileGrid.Items.Count - 1);
        }
    }

    #endregion

    /// <summary>
    /// The notification can be null after a failed non-silent check. Showing it goes through
    /// RunOnDispatcher, so it runs on the window's dispatcher whichever thread raised the event.
    /// </summary>
    private void OnUpdateAvailable(object sender, UpdateNotification notification)
    {
        UpdateNotificationState state = new UpdateNotificationState();
        state.Owner = this;
        state.Notification = notification;
        MessageBoxExtensions.RunOnDispatcher(this, new Action(state.Show));
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        propertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void OnHyperlinkRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        Analytics.Telemetry.Client.TrackEvent("HyperlinkClicked", null, null);
        MessageBoxExtensions.OpenFile(e.Uri.ToString());
    }

    #region Exit

    /// <summary>
    /// Closing is cancelled only when the user chose to save and the save failed. All errors are
    /// logged and swallowed, so they never reach WPF.
    /// </summary>
    private void OnWindowClosing(object sender, CancelEventArgs e)
    {
        try
        {
            // Prompt user to save file if unsaved changes were made and not yet saved
            if (ConfirmDiscardChanges(ResourceStrings.LocalizedText101))
            {
                e.Cancel = !ConfirmCloseSession(false);
            }

            if (!e.Cancel)
            {
                // Save settings
                Watermark.Properties.Settings.Default.Geometry_MainWindow = WindowPlacement.GetPlacement(this);
            }

            try
            {
                // Next(0, 3) yields 0, 1 or 2, so once ConfigureLayer(null) is false and more than
                // 5 days have passed, roughly one close in three opens the purchase page.
                if (!WatermarkService.ConfigureLayer(null) && WatermarkService.GetDaysSinceFirstRun() > 5d && new Random().Next(0, 3) == 0)
                {
                    MessageBoxExtensions.OpenFile(AppInfo.AppLinkAppPurchaseUrl);
                }
            }
            catch (Exception ex)
            {
                MainApplication.Logger.Error("Failed to show the purchase page.", ex);
            }
        }
        catch (Exception ex)
        {
            MainApplication.Logger.Error("Error while closing the window.", ex);
        }
    }

    #endregion

    private void OnPurchaseClick(object sender, RoutedEventArgs e)
    {
        Analytics.Telemetry.Client.TrackEvent("PurchaseClicked", null, null);
        MessageBoxExtensions.OpenFile(AppInfo.AppLinkAppPurchaseUrl);
    }

    /// <summary>
    /// After the usual save prompt, this replaces the current session with a new one and then
    /// refreshes the view and grid selections.
    /// </summary>
    private void OnSaveSessionClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (ConfirmDiscardChanges(ResourceStrings.SaveChangesPrompt) && !ConfirmCloseSession(false))
            {
                return;
            }

            WApp.NewSession();
            RefreshSessionView();
            ResetGridSelections();
        }
        catch (Exception ex)
        {
            MessageBoxExtensions.ShowErrorDialog(this, ex, null);
        }
    }
}
