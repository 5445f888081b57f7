/*
 * Base of the upload providers and their registry. Each provider keeps its logger and proxy,
 * reports IsBusy and LastConnectError as they change, and sends a telemetry event the first time
 * it is authorised. Providers lists one instance of each provider the program ships.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using FontAwesome.WPF;
using log4net;
using Watermark.Lib;
using Watermark.UploadProviders.Dropbox;
using Watermark.UploadProviders.GoogleDrive;
using Watermark.UploadProviders.Onedrive;

namespace Watermark.UploadProviders
{
    /// <summary>
    /// The base holds each provider's logger and proxy and leaves every provider-specific member
    /// abstract. IsBusy and LastConnectError raise PropertyChanged only when their value actually
    /// changes.
    /// </summary>
    public abstract class UploadProvider : IUploadProvider
    {
        private readonly ILog _logger;
        private bool _isBusy;
        private string _lastConnectError;

        protected UploadProvider(ILog logger, IWebProxy proxy)
        {
            _logger = logger;
            Proxy = proxy;
        }

        /// <summary>
        /// Logger of the providers that were created before the app handed one in.
        /// </summary>
        public static ILog SharedLogger { get; set; }

        /// <summary>
        /// Built once when the type is first used, with null loggers and the system's default
        /// proxy. Credentials find their provider here by Guid.
        /// </summary>
        public static List<UploadProvider> Providers { get; } = new List<UploadProvider>
        {
            new DropboxUploadProvider(null, WebRequest.DefaultWebProxy),
            new GoogleDriveUploadProvider(null, WebRequest.DefaultWebProxy),
            new OnedriveUploadProvider(null, WebRequest.DefaultWebProxy)
        };

        /// <summary>
        /// Resolved on every read, so SharedLogger set after the registry is built still reaches
        /// the registered providers. If neither logger is set, it falls back to a log4net logger
        /// named for the concrete type.
        /// </summary>
        protected ILog Logger => _logger ?? SharedLogger ?? LogManager.GetLogger(GetType());

        protected IWebProxy Proxy { get; }

        public abstract Guid ProviderGuid { get; }
        public abstract string ProviderName { get; }
        public abstract FontAwesomeIcon ProviderIcon { get; }
        public abstract bool Enabled { get; }
        public abstract bool RequiresUri { get; }
        public abstract bool SupportsDestination { get; }
        public abstract UploadMetadata Root { get; }

        public bool IsBusy
        {
            get { return _isBusy; }
            protected set
            {
                // An unchanged value raises no PropertyChanged.
                if (value == _isBusy) return;
                _isBusy = value;
                OnPropertyChanged("IsBusy");
            }
        }

        public string LastConnectError
        {
            get { return _lastConnectError; }
            protected set
            {
                if (value == _lastConnectError) return;
                _lastConnectError = value;
                OnPropertyChanged("LastConnectError");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public abstract Task<bool> ConnectAsync(UploadProviderCredential credential);
        public abstract bool Authorise(string uri, ref UploadProviderCredential credential);
        public abstract Task<bool> Deauthorise(ref UploadProviderCredential credential);
        public abstract Task<IEnumerable<UploadMetadata>> GetFolderContentsAsync(UploadProviderCredential credential, UploadMetadata root = null);

        /// <summary>
        /// Not part of IUploadProvider. It throws NotSupportedException unless a provider overrides
        /// it.
        /// </summary>
        public virtual Task<UploadMetadata> CreateFolderAsync(UploadProviderCredential credential, UploadMetadata root, string folderName)
        {
            throw new NotSupportedException();
        }

        public abstract Task PublishFileAsync(UploadProviderCredential credential, UploadMetadata root, string filename, string sourceFilePath, bool overwrite);

        protected void TrackUsage()
        {
            // The event is named "Upload_Provider_" followed by the provider's name.
            Telemetry.Instance.Client.TrackEvent("Upload_Provider_" + ProviderName);
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
