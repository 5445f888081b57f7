/*
 * Runs a watermarking session in a modal progress window. Run stores the session and shows the
 * dialog, and processing begins once the content has rendered. Before that, enabled upload
 * credentials from upload-enabled profiles are checked on a background task, and any failure stops
 * with a message before processing starts. The processor's events, attached in the constructor and
 * detached on close, drive the progress bar, the per-file grid and the log, each marshalled to the
 * UI thread through Dispatch. Closing is refused while the processor reports it is processing;
 * Cancel asks it to stop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Watermark.I8n;
using Watermark.Lib;
using Watermark.Models;
using Watermark.Processing;
using Watermark.UploadProviders;

namespace Watermark.Views
{
    /// <summary>
    /// Interaction logic for ProcessWindow.xaml
    /// </summary>
    public partial class ProcessWindow
    {
        private readonly IProcessor _processor;

        /// <summary>
        /// Exception events set _errored and Cancel sets _aborted. Both are reset before each run
        /// and read when the completion event shows the final status.
        /// </summary>
        private bool _aborted, _errored;
        private Session _currentSession;

        public ProcessWindow(Window window, IProcessor processor)
        {
            InitializeComponent();
            Owner = window;
            _processor = processor;
            _processor.ProcessInfo.ProcessExceptionEvent += _processor_ProcessExceptionEvent;
            _processor.ProcessingCompletedEvent += _processor_ProcessingCompletedEvent;
            _processor.ItemProcessedEvent += _processor_ItemProcessedEvent;
            _processor.ProcessInfo.PropertyChanged += _processor_ProcessInfo_PropertyChanged;
        }

        /// <summary>
        /// The button states are set before ShowDialog, which blocks until the window closes;
        /// processing itself starts from OnContentRendered.
        /// </summary>
        internal void Run(Session currentSession)
        {
            _currentSession = currentSession;

            btnClose.Visibility = Visibility.Hidden;
            btnCancel.Visibility = Visibility.Visible;

            ShowDialog();
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);

            // Starting here means the work begins only once the dialog is on screen, since Run is
            // blocked inside ShowDialog.
            BeginProcessing();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            _processor.ProcessInfo.ProcessExceptionEvent -= _processor_ProcessExceptionEvent;
            _processor.ProcessingCompletedEvent -= _processor_ProcessingCompletedEvent;
            _processor.ItemProcessedEvent -= _processor_ItemProcessedEvent;
            _processor.ProcessInfo.PropertyChanged -= _processor_ProcessInfo_PropertyChanged;
        }

        private async void BeginProcessing()
        {
            // Credentials are taken only from profiles with uploading switched on and only if they
            // are enabled. With none, the provider check is skipped entirely.
            var uploadCredentials =
                _currentSession.Profiles.Where(p => p.UploadEnable).SelectMany(p => p.UploadProviderCredentials)
                    .Where(c => c.Enabled)
                    .ToArray();
            if (uploadCredentials.Any())
            {
                lblProgress.Content = Strings.ProcessStatusCheckingUploadProviders;
                pbMain.IsIndeterminate = true;

                // CheckProviders blocks on each connection, so it runs off the UI thread. The
                // await then resumes on the UI thread for the message box and Close.
                var badCreds = await Task.Factory.StartNew(() => CheckProviders(uploadCredentials));
                if (badCreds != null && badCreds.Any())
                {
                    MessageBox.Show(
                        string.Format(Strings.PromptErrorConnectingToUploadProvider,
                            string.Join("\r\n", badCreds.Select(c => c.ProviderName))), Strings.Error,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    Close();
                    return;
                }
            }

            _errored = false;
            _aborted = false;
            lblProgress.Content = Strings.ProcessStatusWatermarking;
            pbMain.IsIndeterminate = false;
            lblProgressCount.Visibility = Visibility.Visible;

            // If the processor is already running it is not started again, but its events still
            // update this window.
            if (!_processor.ProcessInfo.IsProcessing)
                _processor.Run(_currentSession);
        }

        /// <summary>
        /// Every credential starts out counted as bad. One is removed only when ConnectAsync
        /// returns true and its upload destination has a non-empty path. Exceptions, including ones
        /// wrapped by Wait, leave it in the list. For example, with three credentials where two
        /// connect with paths and one connects without a path, an array of one is returned.
        /// </summary>
        private UploadProviderCredential[] CheckProviders(UploadProviderCredential[] creds)
        {
            var badCreds = creds.ToList();

            foreach (var cred in creds)
            {
                try
                {
                    var task = cred.Provider.ConnectAsync(cred);
                    task.Wait();

                    if (task.Result && !string.IsNullOrEmpty(cred.UploadDestination?.Path))
                        badCreds.Remove(cred);
                }
                catch
                {
                }
            }

            return badCreds.ToArray();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // Closing is cancelled whenever the processor reports it is still processing, whether
            // the close comes from the title bar or from a Close call.
            e.Cancel = _processor.ProcessInfo.IsProcessing;
        }

        private void _processor_ProcessInfo_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.Dispatch(() =>
            {
                // Updates that arrive while the window is not visible are ignored.
                if (Visibility != Visibility.Visible) return;

                pbMain.Maximum = _processor.ProcessInfo.TotalToProcess;
                pbMain.Value = _processor.ProcessInfo.Processed;
                lblProgressCount.Content = _processor.ProcessInfo.ProgressString;

                // Add and Update Current Processing files in DataGrid
                var currentFiles = default(List<KeyValuePair<string, string>>);
                // The processing-files collection is copied while holding its lock, so the grid is
                // filled from a snapshot rather than from the live collection.
                lock (_processor.ProcessInfo.ProcessingFiles)
                {
                    currentFiles = _processor.ProcessInfo.ProcessingFiles.ToList();
                }

                foreach (var file in currentFiles)
                {
                    // Rows are matched by key. A matching row is replaced so its value text
                    // updates; otherwise a new row is appended. No row is ever removed.
                    if (
                        dgProgress.Items.Cast<KeyValuePair<string, string>>()
                            .Any(kvp => kvp.Key == file.Key))
                    {
                        var rowIdx = dgProgress.Items.IndexOf(
                            dgProgress.Items.Cast<KeyValuePair<string, string>>()
                                .First(kvp => kvp.Key == file.Key));
                        dgProgress.Items[rowIdx] = file;
                    }
                    else
                    {
                        dgProgress.Items.Add(file);
                    }
                }
            });
        }

        private void _processor_ProcessingCompletedEvent(object sender, EventArgs e)
        {
            this.Dispatch(() =>
            {
                if (Visibility != Visibility.Visible) return;
                // Any exception seen during the run gives one message box at the end and brings
                // the log tab forward.
                if (_errored)
                {
                    MessageBox.Show(Strings.PromptProcessError, Strings.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    // Switch to log view
                    tabControl.SelectedItem = tiLog;
                }
                // Cancel sets _aborted, so a stopped run is reported as cancelled even if errors
                // also occurred.
                lblProgress.Content = _aborted ? Strings.ProcessStatusCancelled : Strings.ProcessStatusComplete;
                btnClose.Visibility = Visibility.Visible;
                btnCancel.Visibility = Visibility.Hidden;
            }
            );
        }

        private void _processor_ItemProcessedEvent(object sender, ProcessingEventArgs e)
        {
            Log("[" + Strings.Processed + "] " + e.Job.ImageSource);
        }

        private void _processor_ProcessExceptionEvent(object sender, ProcessingEventArgs e)
        {
            _errored = true;
            // An exception event without a job is labelled as coming from the preview.
            Log("[" + Strings.Error + "] " + (e.Job == null ? "Preview" : e.Job.ImageSource) + "\r\n" +
                e.Exception.Message, true);
        }

        private void Log(string str, bool error = false)
        {
            this.Dispatch(() =>
            {
                if (Visibility != Visibility.Visible) return;
                // Each entry is stamped with the local time and ends with a newline.
                var log = $"{DateTime.Now} {str}\r\n";
                if (error)
                {
                    // Append text and set forecolor of this new text to red
                    var range = new TextRange(txtLog.Document.ContentEnd, txtLog.Document.ContentEnd)
                    {
                        Text = log
                    };

                    range.ApplyPropertyValue(TextElement.ForegroundProperty, Brushes.Red);
                }
                else
                {
                    txtLog.AppendText(log);
                }
            });
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // The button is disabled so that Stop is requested only once. The completion event
            // later shows the close button and the cancelled status.
            Log(Strings.UserStoppedProcessing, true);
            btnCancel.IsEnabled = false;
            _aborted = true;
            _processor.Stop();
        }
    }
}
