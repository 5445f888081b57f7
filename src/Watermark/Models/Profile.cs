/*
 * Holds one output profile's settings and raises PropertyChanged for each edited value so that
 * bindings can follow it. The class holds only data and has no processing logic. Every setter
 * compares the new value with the stored one, and it only stores and notifies when they differ.
 * Upload credentials live in a BindingList whose ListChanged is re-raised as a change of
 * UploadProviderCredentials, so edits inside the list reach the same listeners as a replaced list.
 * RefreshProviders fills that list with one credential per registered upload provider, and
 * GetCredential later finds a provider's entry by its ProviderGuid.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace Watermark.Models
{
    [Obfuscation(Exclude = true)]
    public class Profile : INotifyPropertyChanged
    {
        private bool _enabled;
        private int _fileCounterIncrement;
        private bool _fileCounterPreserve;
        private int? _fileCounterStart;
        private string _fileDestination;
        private bool _fileMaintainFolderStructure;
        private bool _fileOverwriteExistingFiles;
        private string _filePrefix;
        private bool _fileRenameFiles;
        private bool _fileSaveToFileEnabled;
        private bool _imageFormatCustomDpi;
        private int _imageFormatDpi;
        private bool _imageFormatOriginal;
        private Guid? _imageFormatOutputFormat;
        private int _imageFormatOutputQuality;
        private bool _imageFormatPreserveExif;
        private bool _imageFormatSaveasGreyscale;
        private string _name;
        private bool _resizeBeforeWatermark;
        private bool _resizeEnable;
        private int _resizeFormatHeight;
        private int _resizeFormatWidth;
        private bool _resizePreserveAspect;
        private bool _uploadEnable;
        private BindingList<UploadProviders.UploadProviderCredential> _uploadProviderCredentials;

        public Profile()
        {
            // Assigning through the property rather than the field also hooks the new list's
            // ListChanged. A new profile therefore always has a non-null list, which
            // RefreshProviders needs.
            UploadProviderCredentials = new BindingList<UploadProviders.UploadProviderCredential>();
        }

        /// <summary>
        /// XmlSerializer skips members marked XmlIgnore, so this value is neither written nor read
        /// back. Unlike the other settings, its setter raises no PropertyChanged.
        /// </summary>
        [XmlIgnore]
        public int? OriginalFileCounterStart { get; set; }

        /// <summary>
        /// Computed on every read, so it is always the opposite of ImageFormatOriginal and is never
        /// saved. It raises no change event of its own, so listeners learn of changes only through
        /// ImageFormatOriginal.
        /// </summary>
        [XmlIgnore]
        public bool ImageFormatCustom => !ImageFormatOriginal;

        public string Name
        {
            get { return _name; }
            set
            {
                // The equality guard stops a repeated value from raising PropertyChanged again,
                // which keeps two-way bindings from echoing an update back and forth. Every setter
                // below uses the same pattern.
                if (value == _name) return;
                _name = value;
                OnPropertyChanged("Name");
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

        public bool FileSaveToFileEnabled
        {
            get { return _fileSaveToFileEnabled; }
            set
            {
                if (value == _fileSaveToFileEnabled) return;
                _fileSaveToFileEnabled = value;
                OnPropertyChanged("FileSaveToFileEnabled");
            }
        }

        public bool FileRenameFiles
        {
            get { return _fileRenameFiles; }
            set
            {
                if (value == _fileRenameFiles) return;
                _fileRenameFiles = value;
                OnPropertyChanged("FileRenameFiles");
            }
        }

        public bool FileMaintainFolderStructure
        {
            get { return _fileMaintainFolderStructure; }
            set
            {
                if (value == _fileMaintainFolderStructure) return;
                _fileMaintainFolderStructure = value;
                OnPropertyChanged("FileMaintainFolderStructure");
            }
        }

        public bool FileOverwriteExistingFiles
        {
            get { return _fileOverwriteExistingFiles; }
            set
            {
                if (value == _fileOverwriteExistingFiles) return;
                _fileOverwriteExistingFiles = value;
                OnPropertyChanged("FileOverwriteExistingFiles");
            }
        }

        public string FileDestination
        {
            get { return _fileDestination; }
            set
            {
                if (value == _fileDestination) return;
                _fileDestination = value;
                OnPropertyChanged("FileDestination");
            }
        }

        public string FilePrefix
        {
            get { return _filePrefix; }
            set
            {
                if (value == _filePrefix) return;
                _filePrefix = value;
                OnPropertyChanged("FilePrefix");
            }
        }

        public bool FileCounterPreserve
        {
            get { return _fileCounterPreserve; }
            set
            {
                if (value == _fileCounterPreserve) return;
                _fileCounterPreserve = value;
                OnPropertyChanged("FileCounterPreserve");
            }
        }

        public int? FileCounterStart
        {
            get { return _fileCounterStart; }
            set
            {
                // The comparison is lifted over int?, so null equals null while null against 5 is
                // unequal. Clearing a start value therefore still raises a change.
                if (value == _fileCounterStart) return;
                _fileCounterStart = value;
                OnPropertyChanged("FileCounterStart");
            }
        }

        public int FileCounterIncrement
        {
            get { return _fileCounterIncrement; }
            set
            {
                if (value == _fileCounterIncrement) return;
                _fileCounterIncrement = value;
                OnPropertyChanged("FileCounterIncrement");
            }
        }

        public bool ImageFormatOriginal
        {
            get { return _imageFormatOriginal; }
            set
            {
                if (value == _imageFormatOriginal) return;
                _imageFormatOriginal = value;
                OnPropertyChanged("ImageFormatOriginal");
            }
        }

        public Guid? ImageFormatOutputFormat
        {
            get { return _imageFormatOutputFormat; }
            set
            {
                // Same lifted comparison on Guid?: null equals null, and going from a format Guid
                // to null, or the reverse, counts as a change.
                if (value == _imageFormatOutputFormat) return;
                _imageFormatOutputFormat = value;
                OnPropertyChanged("ImageFormatOutputFormat");
            }
        }

        public int ImageFormatOutputQuality
        {
            get { return _imageFormatOutputQuality; }
            set
            {
                if (value == _imageFormatOutputQuality) return;
                _imageFormatOutputQuality = value;
                OnPropertyChanged("ImageFormatOutputQuality");
            }
        }

        public bool ImageFormatPreserveExif
        {
            get { return _imageFormatPreserveExif; }
            set
            {
                if (value == _imageFormatPreserveExif) return;
                _imageFormatPreserveExif = value;
                OnPropertyChanged("ImageFormatPreserveExif");
            }
        }

        public bool ImageFormatSaveasGreyscale
        {
            get { return _imageFormatSaveasGreyscale; }
            set
            {
                if (value == _imageFormatSaveasGreyscale) return;
                _imageFormatSaveasGreyscale = value;
                OnPropertyChanged("ImageFormatSaveasGreyscale");
            }
        }

        public bool ImageFormatCustomDpi
        {
            get { return _imageFormatCustomDpi; }
            set
            {
                if (value == _imageFormatCustomDpi) return;
                _imageFormatCustomDpi = value;
                OnPropertyChanged("ImageFormatCustomDpi");
            }
        }

        public int ImageFormatDpi
        {
            get { return _imageFormatDpi; }
            set
            {
                if (value == _imageFormatDpi) return;
                _imageFormatDpi = value;
                OnPropertyChanged("ImageFormatDpi");
            }
        }

        public bool ResizeEnable
        {
            get { return _resizeEnable; }
            set
            {
                if (value == _resizeEnable) return;
                _resizeEnable = value;
                OnPropertyChanged("ResizeEnable");
            }
        }

        public int ResizeFormatWidth
        {
            get { return _resizeFormatWidth; }
            set
            {
                if (value == _resizeFormatWidth) return;
                _resizeFormatWidth = value;
                OnPropertyChanged("ResizeFormatWidth");
            }
        }

        public int ResizeFormatHeight
        {
            get { return _resizeFormatHeight; }
            set
            {
                if (value == _resizeFormatHeight) return;
                _resizeFormatHeight = value;
                OnPropertyChanged("ResizeFormatHeight");
            }
        }

        public bool ResizePreserveAspect
        {
            get { return _resizePreserveAspect; }
            set
            {
                if (value == _resizePreserveAspect) return;
                _resizePreserveAspect = value;
                OnPropertyChanged("ResizePreserveAspect");
            }
        }

        public bool ResizeBeforeWatermark
        {
            get { return _resizeBeforeWatermark; }
            set
            {
                if (value == _resizeBeforeWatermark) return;
                _resizeBeforeWatermark = value;
                OnPropertyChanged("ResizeBeforeWatermark");
            }
        }

        public bool UploadEnable
        {
            get { return _uploadEnable; }
            set
            {
                if (value == _uploadEnable) return;
                _uploadEnable = value;
                OnPropertyChanged("UploadEnable");
            }
        }

        public BindingList<UploadProviders.UploadProviderCredential> UploadProviderCredentials
        {
            get { return _uploadProviderCredentials; }
            set
            {
                // BindingList keeps the default reference Equals, so only the very same list
                // instance is treated as unchanged. Two separate lists with equal contents still
                // count as a change.
                if (Equals(value, _uploadProviderCredentials))
                    return;

                _uploadProviderCredentials = value;
                OnPropertyChanged("UploadProviderCredentials");
                // Hooks the new list so that adding, removing or editing a credential raises a
                // change of UploadProviderCredentials. A null list is accepted and simply skips
                // the hook.
                if (_uploadProviderCredentials != null)
                    _uploadProviderCredentials.ListChanged += (s, a) => OnPropertyChanged("UploadProviderCredentials");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// MemberwiseClone copies the value settings. The clone then drops the source's
        /// subscribers and gets its own UploadProviderCredentials list with a copy of each
        /// credential, so credential edits made through one profile are not seen by the other.
        /// </summary>
        public virtual Profile Clone()
        {
            var profile = (Profile) MemberwiseClone();
            profile.PropertyChanged = null;
            profile.UploadProviderCredentials = new BindingList<UploadProviders.UploadProviderCredential>(
                UploadProviderCredentials.Select(c => new UploadProviders.UploadProviderCredential
                {
                    ProviderGuid = c.ProviderGuid, Token = c.Token, Enabled = c.Enabled,
                    HasConnected = c.HasConnected, UploadDestination = c.UploadDestination, Uri = c.Uri
                }).ToList());
            return profile;
        }

        /// <summary>
        /// Returns the first credential whose ProviderGuid equals the provider's. It returns null
        /// when nothing matches or when the list is null. A null provider only throws once a
        /// credential is actually compared against it.
        /// </summary>
        public UploadProviders.UploadProviderCredential GetCredential(UploadProviders.IUploadProvider provider)
        {
            return UploadProviderCredentials?.FirstOrDefault(c => c.ProviderGuid == provider.ProviderGuid);
        }

        /// <summary>
        /// Appends a credential for each provider in UploadProvider.Providers that has no entry
        /// with its ProviderGuid yet, and leaves existing entries untouched. For example, with
        /// providers A, B and C and a credential only for A, credentials for B and C are appended.
        /// A second call then adds nothing. Each Add raises ListChanged and so a change of
        /// UploadProviderCredentials. The credential list must not be null here.
        /// </summary>
        public void RefreshProviders()
        {
            foreach (var provider in UploadProviders.UploadProvider.Providers
                .Where(p => _uploadProviderCredentials.All(c => c.ProviderGuid != p.ProviderGuid)).ToArray())
                _uploadProviderCredentials.Add(new UploadProviders.UploadProviderCredential(provider));

            OnPropertyChanged("UploadProviders");
        }

        /// <summary>
        /// Raises PropertyChanged with the given name, and the null-conditional call makes it do
        /// nothing while nobody listens. Names are passed as literal strings, so renaming a
        /// property means changing its matching string as well.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
