/*
 * One profile's settings for one upload provider, saved in the session file with the profile: the
 * provider's Guid, the token the provider gave, whether uploads to it are enabled, whether it last
 * connected, and the chosen destination folder. After loading, Provider finds the provider in the
 * registry by its Guid.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace Watermark.UploadProviders
{
    [Obfuscation(Exclude = true)]
    public class UploadProviderCredential : INotifyPropertyChanged
    {
        private bool _enabled;
        private bool _hasConnected;
        private IUploadProvider _provider;
        private Guid _providerGuid;
        private string _token;
        private UploadMetadata _uploadDestination;
        private string _uri;

        /// <summary>
        /// Used when the credential is read back from the session file.
        /// </summary>
        public UploadProviderCredential()
        {
        }

        /// <summary>
        /// The ProviderGuid setter clears _provider whenever the new Guid differs from the current
        /// one, so the provider passed here is then resolved again from the registry by Guid.
        /// </summary>
        public UploadProviderCredential(IUploadProvider provider)
        {
            _provider = provider;
            ProviderGuid = provider.ProviderGuid;
        }

        /// <summary>
        /// Resolved on first read and cached. If no provider in the registry has this Guid, it
        /// stays null and is looked up again on the next read.
        /// </summary>
        [XmlIgnore]
        public IUploadProvider Provider =>
            _provider ?? (_provider = UploadProvider.Providers.FirstOrDefault(p => p.ProviderGuid == ProviderGuid));

        [XmlIgnore]
        public string ProviderName => Provider?.ProviderName;

        public Guid ProviderGuid
        {
            get { return _providerGuid; }
            set
            {
                if (value == _providerGuid) return;
                _providerGuid = value;
                // Dropping the cached provider makes the next read of Provider look up the new
                // Guid.
                _provider = null;
                OnPropertyChanged("ProviderGuid");
            }
        }

        public string Token
        {
            get { return _token; }
            set
            {
                if (value == _token) return;
                _token = value;
                OnPropertyChanged("Token");
            }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                if (value == _enabled) return;
                _enabled = value;
                OnPropertyChanged("Enabled");
            }
        }

        public bool HasConnected
        {
            get { return _hasConnected; }
            set
            {
                if (value == _hasConnected) return;
                _hasConnected = value;
                OnPropertyChanged("HasConnected");
            }
        }

        public UploadMetadata UploadDestination
        {
            get { return _uploadDestination; }
            set
            {
                // UploadMetadata does not override equality here, so a different object with the
                // same values still counts as a change.
                if (value == _uploadDestination) return;
                _uploadDestination = value;
                OnPropertyChanged("UploadDestination");
            }
        }

        public string Uri
        {
            get { return _uri; }
            set
            {
                if (value == _uri) return;
                _uri = value;
                OnPropertyChanged("Uri");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Forgets the token, as when the user disconnects the provider.
        /// </summary>
        public void Clear()
        {
            // Only the token is cleared; Enabled, HasConnected, Uri and the destination are kept.
            Token = null;
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
