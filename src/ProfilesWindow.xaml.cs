/*
 * Runs watermark processing for a session in a dialog and shows its progress, the files being
 * processed and a log. The caller must construct the window and then call ApplySession, because
 * StartProcessing reads the session once the dialog first renders. If any upload-enabled profile
 * has enabled credentials, each is test-connected on a background task first; any failure is
 * reported and the window closes without processing. Events from the shared logic object are
 * subscribed in the constructor and removed in OnClosed. Their handlers run on the UI dispatcher
 * and do nothing while the window is not visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using Watermark.Models;
using Watermark.UploadProviders;
using System.Threading.Tasks;
using System.ComponentModel;

/// <summary>
/// Interaction logic for ProfilesWindow.xaml
/// </summary>
public partial class UploadWindow : Window
{
    private readonly WatermarkLogic _watermarkLogic;
    /// <summary>
    /// Set by OnFileFailed and read by FinishProcessing to show an error box and switch to the log
    /// tab.
    /// </summary>
    private bool _errorOccurred;
    /// <summary>
    /// Stays null unless ApplySession runs, and StartProcessing would then throw when it reads the
    /// profiles.
    /// </summary>
    private Session _session;
    /// <summary>
    /// Set by OnCancelClick; only chooses the final status text.
    /// </summary>
    private bool _cancelled;

    /// <summary>
    /// The handlers attached here stay attached until OnClosed, so the shared logic object keeps
    /// calling into this window until then.
    /// </summary>
    public UploadWindow(Window owner, WatermarkLogic watermarkLogic)
    {
        InitializeComponent();

        Owner = owner;
        _watermarkLogic = watermarkLogic;

        _watermarkLogic.ProcessInfo.ErrorOccurred += OnFileFailed;
        _watermarkLogic.OnProcessingFile += OnProcessingCompleted;
        _watermarkLogic.OnProcessedFile += OnFileProcessed;
        _watermarkLogic.ProcessInfo.PropertyChanged += OnProgressChanged;
    }

    /// <summary>
    /// ShowDialog blocks until the window closes; rendering the dialog is what triggers processing.
    /// </summary>
    internal void ApplySession(Session session)
    {
        _session = session;
        closeButton.Visibility = Visibility.Hidden;
        uploadButton.Visibility = Visibility.Visible;
        ShowDialog();
    }

    /// <summary>
    /// Starting here means the dialog is already on screen before the credential checks and
    /// processing begin.
    /// </summary>
    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);

        StartProcessing();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);

        _watermarkLogic.ProcessInfo.ErrorOccurred -= OnFileFailed;
        _watermarkLogic.OnProcessingFile -= OnProcessingCompleted;
        _watermarkLogic.OnProcessedFile -= OnFileProcessed;
        _watermarkLogic.ProcessInfo.PropertyChanged -= OnProgressChanged;
    }

    private async void StartProcessing()
    {
        // For example, with one upload-enabled and one disabled profile, only the enabled
        // credentials of the first are tested.
        var logins = _session.Profiles.Where(p => p.UploadEnable == true).SelectMany(p => p.UploadProviderCredentials).Where(c => c.Enabled == true).ToArray();
        if (logins.Any())
        {
            statusLabel.Content = ResourceStrings.LocalizedText069;
            progressBar.IsIndeterminate = true;

            // The blocking connection checks run off the UI thread, and the await resumes on the
            // UI thread, so the UI updates below are made there.
            var failures = await Task.Factory.StartNew(() => UploadersToTest(logins));
            if (failures != null && failures.Any())
            {
                MessageBox.Show(string.Format(ResourceStrings.LocalizedText073, string.Join(", ", failures.Select(item => item.ProviderName))), ResourceStrings.LocalizedText009, MessageBoxButton.OK, MessageBoxImage.Error);
                // Returning here skips Watermark, so nothing is processed after a failed check.
                Close();
                return;
            }

            _errorOccurred = false;
            _cancelled = false;
            statusLabel.Content = ResourceStrings.LocalizedText071;
            progressBar.IsIndeterminate = false;
        }

        progressLabel.Visibility = Visibility.Visible;

        // Prevents a second run from starting while one is already active.
        if (!_watermarkLogic.ProcessInfo.IsProcessing)
            _watermarkLogic.Watermark(_session);
    }

    /// <summary>
    /// Tests credentials one at a time, blocking on each. A credential passes only if it connects
    /// and has a non-empty destination path. Any exception counts as a failure. Returns an empty
    /// list when every credential passes.
    /// </summary>
    private IEnumerable<UploadProviderCredential> UploadersToTest(IEnumerable<UploadProviderCredential> uploads)
    {
        var failures = new List<UploadProviderCredential>();
        foreach (var upload in uploads)
        {
            try
            {
                var connectTask = upload.Provider.ConnectAsync(upload);
                connectTask.Wait();
                if (connectTask.Result && !string.IsNullOrEmpty(upload.UploadDestination?.Path))
                    continue;
            }
            catch
            {
            }

            failures.Add(upload);
        }

        return failures;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);

        // Blocks closing while processing, so the user has to wait for the run to end or cancel
        // it.
        e.Cancel = _watermarkLogic.ProcessInfo.IsProcessing;
    }

    private void OnProgressChanged(object sender, PropertyChangedEventArgs e)
    {
        DispatcherHelper.RunOnDispatcher(this, () =>
        {
            if (Visibility != Visibility.Visible)
                return;

            UpdateProgress();
        });
    }

    /// <summary>
    /// Although wired to OnProcessingFile, this handler ends the run in the UI.
    /// </summary>
    private void OnProcessingCompleted(object sender, EventArgs e)
    {
        DispatcherHelper.RunOnDispatcher(this, () =>
        {
            if (Visibility != Visibility.Visible)
                return;

            FinishProcessing();
        });
    }

    private void OnFileProcessed(object sender, FaultEventArgs e)
    {
        CreateLogMessage(string.Format("{0:dd/MM/yy HH:mm:ss}: {1}", ResourceStrings.LocalizedText066, e.Context.ImageSource), false);
    }

    /// <summary>
    /// May be raised off the UI thread; the flag is set right away, while logging is queued to the
    /// dispatcher.
    /// </summary>
    private void OnFileFailed(object sender, FaultEventArgs e)
    {
        _errorOccurred = true;
        CreateLogMessage(string.Format("{0:dd/MM/yy HH:mm:ss}: {1}{2}", ResourceStrings.LocalizedText009, e.Context == null ? "No unprocessed file to show for this row." : e.Context.ImageSource, e.Error.Message), true);
    }

    private void CreateLogMessage(string text, bool isImportant)
    {
        DispatcherHelper.RunOnDispatcher(this, () =>
        {
            if (Visibility != Visibility.Visible)
                return;

            var line = string.Format("{0:dd/MM/yy HH:mm:ss}: {1}\r\n", DateTime.Now, text);

            if (isImportant)
            {
                // An empty range at the document end; setting its Text inserts the line there, so
                // the red colour reaches only that line.
                var paragraph = new TextRange(logBox.Document.ContentEnd, logBox.Document.ContentEnd);
                paragraph.Text = line;
                paragraph.ApplyPropertyValue(TextElement.ForegroundProperty, System.Windows.Media.Brushes.Red);
                return;
            }

            logBox.AppendText(line);
        });
    }

    private void OnCloseClick(object sender, EventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Only the upload button is disabled here; the final status and buttons are set later by
    /// FinishProcessing.
    /// </summary>
    private void OnCancelClick(object sender, EventArgs e)
    {
        CreateLogMessage(ResourceStrings.LocalizedText112, true);
        uploadButton.IsEnabled = false;
        _watermarkLogic.CancelProcess();
        _cancelled = true;
    }

    private void UpdateProgress()
    {
        progressBar.Maximum = _watermarkLogic.ProcessInfo.TotalToProcess;

        progressBar.Value = _watermarkLogic.ProcessInfo.Processed;
        progressLabel.Content = _watermarkLogic.ProcessInfo.ProgressString;

        // Very basic, but for a few files it should suffice
        List<KeyValuePair<string, string>> processingFiles;
        // Copies the entries under a lock on the collection, so the loop below works on a snapshot
        // instead of the live collection.
        lock (_watermarkLogic.ProcessInfo.ProcessingFiles)
        {
            processingFiles = _watermarkLogic.ProcessInfo.ProcessingFiles.ToList();
        }

        foreach (var keyValue in processingFiles)
        {
            // Looks for a row with the same key. With no match, the default pair is searched,
            // which normally gives index -1, so the entry is added. For example, the first update
            // for a given key adds a row, and later updates replace that row in place.
            var item = filesGrid.Items.Cast<KeyValuePair<string, string>>().Any(iKeyValue => iKeyValue.Key == keyValue.Key)
                ? filesGrid.Items.Cast<KeyValuePair<string, string>>().First(iKeyValue => iKeyValue.Key == keyValue.Key)
                : default(KeyValuePair<string, string>);

            var index = filesGrid.Items.IndexOf(item);
            // If we couldn't find the original then that means it is new.
            if (index > -1)
                filesGrid.Items[index] = keyValue;
            else
                filesGrid.Items.Add(keyValue);
        }
    }

    /// <summary>
    /// Shows the close button and hides the upload button, so the window can be closed once
    /// processing stops.
    /// </summary>
    private void FinishProcessing()
    {
        if (_errorOccurred)
        {
            MessageBox.Show(ResourceStrings.ProcessingErrorMessage, ResourceStrings.LocalizedText009, MessageBoxButton.OK, MessageBoxImage.Error);

            tabControl.SelectedItem = logTab;
        }

        statusLabel.Content = _cancelled ? ResourceStrings.LocalizedText068 : ResourceStrings.LocalizedText070;
        closeButton.Visibility = Visibility.Visible;
        uploadButton.Visibility = Visibility.Hidden;
    }
}
