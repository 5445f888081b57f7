/*
 * Tracks a processing run and is shared between the UI and the worker threads. It records whether
 * processing or preview generation is running, how many files are done out of the total, and which
 * file each named worker thread is handling. The done counter changes only through Interlocked
 * calls, and the per-thread file map is written under a lock on the dictionary itself. Change
 * notifications are raised on whichever thread made the change, and failures are passed on through
 * ProcessExceptionEvent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Watermark.I8n;
using Watermark.Processing;

namespace Watermark.Models
{
    public class ProcessInfo : INotifyPropertyChanged
    {
        #region Public Properties

        private bool _isGeneratingPreview;
        private bool _isProcessing;
        private int _processed;
        private Session _currentSession;
        private int _totalToProcess;

        public ProcessInfo()
        {
            ProcessingFiles = new Dictionary<string, string>();
        }

        public bool IsProcessing
        {
            get { return _isProcessing; }
            set
            {
                if (value == _isProcessing) return;
                _isProcessing = value;
                OnPropertyChanged("IsProcessing");
            }
        }

        public bool IsGeneratingPreview
        {
            get { return _isGeneratingPreview; }
            set
            {
                if (value == _isGeneratingPreview) return;
                _isGeneratingPreview = value;
                OnPropertyChanged("IsGeneratingPreview");
            }
        }

        /// <summary>
        /// Read-only from outside. IncrementProcessed and ResetProcessed are its only writers.
        /// </summary>
        public int Processed {
            get => _processed;
        }

        /// <summary>
        /// UpdateCurrentFile writes under lock(ProcessingFiles), so reading it from another thread
        /// during a run needs the same lock.
        /// </summary>
        public IDictionary<string, string> ProcessingFiles { get; }

        public int TotalToProcess
        {
            get { return _totalToProcess; }
            set
            {
                if (value == _totalToProcess) return;
                _totalToProcess = value;
                OnPropertyChanged("TotalToProcess");
                // ProgressString depends on the total as well: 3 done out of 10 reads "3", then
                // Strings.Of, then "10".
                OnPropertyChanged("ProgressString");
            }
        }

        public Session CurrentSession
        {
            get { return _currentSession; }
            set {
                if (Equals(value, _currentSession)) return;
                _currentSession = value;
                OnPropertyChanged("CurrentSession");
            }
        }

        public string ProgressString => $"{Processed} {Strings.Of} {TotalToProcess}";

        public event PropertyChangedEventHandler PropertyChanged;
        public event ProcessingEvent ProcessExceptionEvent;

        #endregion

        #region Public Methods

        public void UpdateCurrentFile(string file)
        {
            // Thread.Name is the key. An unnamed worker has a null name, which Dictionary rejects
            // with ArgumentNullException.
            var threadName = Thread.CurrentThread.Name;
            lock (ProcessingFiles)
            {
                if (!ProcessingFiles.ContainsKey(threadName))
                    ProcessingFiles.Add(threadName, null);
                ProcessingFiles[threadName] = file;
            }
            
            OnPropertyChanged("ProcessingFiles");
        }

        public void IncrementProcessed()
        {
            // Interlocked stops simultaneous increments from several workers from being lost. Both
            // events are then raised on the worker's own thread.
            Interlocked.Increment(ref _processed);
            OnPropertyChanged("Processed");
            OnPropertyChanged("ProgressString");
        }

        public void ResetProcessed()
        {
            // Sets the counter to zero atomically, so a run can start again from 0.
            Interlocked.Exchange(ref _processed, 0);
            OnPropertyChanged("Processed");
            OnPropertyChanged("ProgressString");
        }

        #endregion

        #region Protected functions

        /// <summary>
        ///     Handles property changed events for data binding purposes.
        /// </summary>
        /// <param name="propertyName"></param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public virtual void RaiseProcessExceptionEvent(Exception ex, Job job)
        {
            // With no subscribers, the null-conditional call does nothing and the exception goes
            // no further.
            ProcessExceptionEvent?.Invoke(this, new ProcessingEventArgs(ex, job));
        }
        #endregion
    }
}
