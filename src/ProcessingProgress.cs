/*
 * Holds the shared state of a batch watermarking run for binding: busy flags, the current session,
 * a processed count against a total, and which file each worker thread is handling. Worker threads
 * call AddProcessingFile and IncrementProcessed, and ResetProgress zeroes the count before a new
 * run. Each setter and method raises PropertyChanged on the thread that made the change, and
 * failures are passed on through ErrorOccurred.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

public class ProcessingProgress : INotifyPropertyChanged
{
    private Watermark.Models.Session _currentSession;
    private bool _isProcessing;
    private bool _isGeneratingPreview;
    private int _processed;
    private int _totalToProcess;
    /// <summary>
    /// Maps a worker thread's name to the file it is processing; it is shared across threads, so
    /// writers lock on it.
    /// </summary>
    private readonly IDictionary<string, string> _processingFiles;

    public ProcessingProgress()
    {
        _processingFiles = new Dictionary<string, string>();
    }

    public bool IsProcessing
    {
        get { return _isProcessing; }
        set
        {
            if (value == _isProcessing) return;
            _isProcessing = value;
            OnPropertyChanged ();
        }
    }

    public bool IsGeneratingPreview
    {
        get { return _isGeneratingPreview; }
        set
        {
            if (value == _isGeneratingPreview) return;
            _isGeneratingPreview = value;
            OnPropertyChanged ();
        }
    }

    public int Processed
    {
        get { return _processed; }
    }

    public IDictionary<string, string> ProcessingFiles
    {
        get { return _processingFiles; }
    }

    public int TotalToProcess
    {
        get { return _totalToProcess; }
        set
        {
            if (value == _totalToProcess) return;
            _totalToProcess = value;
            OnPropertyChanged ();
            // ProgressString is computed from TotalToProcess, so it is notified as well.
            OnPropertyChanged ("ProgressString");
        }
    }

    public Watermark.Models.Session CurrentSession
    {
        get { return _currentSession; }
        set
        {
            if (Equals (value, _currentSession))
                return;
            
            _currentSession = value;
            OnPropertyChanged ();
        }
    }

    public void AddProcessingFile (string inputFile)
    {
        // Keyed by thread name, so each worker overwrites its own entry; a thread without a name
        // gives a null key, which Dictionary rejects.
        var key = System.Threading.Thread.CurrentThread.Name;
        lock (ProcessingFiles)
        {
            if (!ProcessingFiles.ContainsKey (key))
                ProcessingFiles.Add (key, null);
            ProcessingFiles[key] = inputFile;
        }
        OnPropertyChanged ("ProcessingFiles");
    }

    public void IncrementProcessed()
    {
        // Interlocked keeps concurrent increments from workers from being lost.
        System.Threading.Interlocked.Increment (ref _processed);
        OnPropertyChanged ("ProgressString");
        OnPropertyChanged ("Processed");
    }

    public void ResetProgress()
    {
        System.Threading.Interlocked.Exchange (ref _processed, 0);
        OnPropertyChanged ("Processed");
        OnPropertyChanged ("ProgressString");
    }

    /// <summary>
    /// For example, 3 processed of 10 formats as "3 &lt;LocalizedText056&gt; 10".
    /// </summary>
    public string ProgressString { get { return string.Format ("{0} {1} {2}", Processed, ResourceStrings.LocalizedText056, TotalToProcess); } }

    #region Property Changed
    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        // Copying the delegate first means a handler removed on another thread between the check
        // and the call cannot cause a null invocation.
        var handler = PropertyChanged;
        if (handler != null) handler (this, new PropertyChangedEventArgs (propertyName));
    }

    public event ProcessEventHandler ErrorOccurred;
    public virtual void OnErrorOccurred(Exception exception, WatermarkRequest request)
    {
        var handler = ErrorOccurred;
        if (handler != null)
            handler (this, new FaultEventArgs(exception, request));
    }
    #endregion
}
