/*
 * Holds the state of one watermarking session: the image sources to process, the watermark layers,
 * the output profiles and a few preview and startup options. It raises PropertyChanged so that
 * bindings follow edits. The constructor gives each session a new SessionGuid and creation time
 * and creates the three lists, forwarding each list's ListChanged as a property change. AddFile
 * and AddFolder both go through AddImageSource, which keeps at most one source per type and path.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace Watermark.Models
{
    [Obfuscation(Exclude = true)]
    public class Session : INotifyPropertyChanged
    {
        private string _applicationVersion;
        private bool _clearFileListOnStartup;
        private DateTime _createdDateTime;
        private bool _highQualityPreview;
        private BindingList<ImageSource> _imageSources;
        private BindingList<Layer> _layers;
        private BindingList<Profile> _profiles;
        private Guid _sessionGuid;
        private bool _showWatermarkedImagesWhenComplete;
        private bool _useEmbeddedColourInformation;

        public Session()
        {
            // A fresh Guid and the local clock time are set on every construction. Values assigned
            // later through the setters replace them.
            SessionGuid = Guid.NewGuid();
            CreatedDateTime = DateTime.Now;
            // Only the lists created here are hooked. A list assigned later through ImageSources,
            // Layers or Profiles raises one change on assignment, but its later edits are not
            // forwarded.
            ImageSources = new BindingList<ImageSource>();
            ImageSources.ListChanged += (s, e) => OnPropertyChanged("ImageSources");
            Layers = new BindingList<Layer>();
            Layers.ListChanged += (s, e) => OnPropertyChanged("Layers");
            Profiles = new BindingList<Profile>();
            Profiles.ListChanged += (s, e) => OnPropertyChanged("Profiles");
        }

        public Guid SessionGuid
        {
            get { return _sessionGuid; }
            set
            {
                if (value.Equals(_sessionGuid)) return;
                _sessionGuid = value;
                OnPropertyChanged("SessionGuid");
            }
        }

        public string ApplicationVersion
        {
            get { return _applicationVersion; }
            set
            {
                if (value == _applicationVersion) return;
                _applicationVersion = value;
                OnPropertyChanged("ApplicationVersion");
            }
        }

        public BindingList<ImageSource> ImageSources
        {
            get { return _imageSources; }
            set
            {
                // This is a reference comparison, so only assigning the same list instance is
                // ignored.
                if (Equals(value, _imageSources)) return;
                _imageSources = value;
                OnPropertyChanged("ImageSources");
            }
        }

        public DateTime CreatedDateTime
        {
            get { return _createdDateTime; }
            set
            {
                // DateTime.Equals compares ticks only and ignores Kind, so the same clock value
                // with a different Kind raises no change.
                if (value.Equals(_createdDateTime)) return;
                _createdDateTime = value;
                OnPropertyChanged("CreatedDateTime");
            }
        }

        public bool ClearFileListOnStartup
        {
            get { return _clearFileListOnStartup; }
            set
            {
                if (value == _clearFileListOnStartup) return;
                _clearFileListOnStartup = value;
                OnPropertyChanged("ClearFileListOnStartup");
            }
        }

        public bool UseEmbeddedColourInformation
        {
            get { return _useEmbeddedColourInformation; }
            set
            {
                if (value == _useEmbeddedColourInformation) return;
                _useEmbeddedColourInformation = value;
                OnPropertyChanged("UseEmbeddedColourInformation");
            }
        }

        public bool ShowWatermarkedImagesWhenComplete
        {
            get { return _showWatermarkedImagesWhenComplete; }
            set
            {
                if (value == _showWatermarkedImagesWhenComplete) return;
                _showWatermarkedImagesWhenComplete = value;
                OnPropertyChanged("ShowWatermarkedImagesWhenComplete");
            }
        }

        public BindingList<Layer> Layers
        {
            get { return _layers; }
            set
            {
                if (Equals(value, _layers)) return;
                _layers = value;
                OnPropertyChanged("Layers");
            }
        }

        public BindingList<Profile> Profiles
        {
            get { return _profiles; }
            set
            {
                if (Equals(value, _profiles)) return;
                _profiles = value;
                OnPropertyChanged("Profiles");
            }
        }

        public bool HighQualityPreview
        {
            get { return _highQualityPreview; }
            set
            {
                if (value == _highQualityPreview) return;
                _highQualityPreview = value;
                OnPropertyChanged("HighQualityPreview");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Adds the path as a File source unless the same file path is already listed.
        /// </summary>
        public void AddFile(string path)
        {
            AddImageSource(path, ImageSourceType.File);
        }

        /// <summary>
        /// Adds the path as a Folder source unless the same folder path is already listed.
        /// </summary>
        public void AddFolder(string path)
        {
            AddImageSource(path, ImageSourceType.Folder);
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void AddImageSource(string path, ImageSourceType isType)
        {
            // Duplicates are matched on both type and path using ordinal, case-sensitive string
            // comparison. Calling AddFile(@"C:\a.jpg") twice adds one entry, but "C:\A.jpg", or
            // the same path added as a folder, gives a second entry. A rejected duplicate raises
            // no ListChanged.
            if (ImageSources.Any(i => i.ImageSourceType == isType && i.SourceLocation == path)) return;
            ImageSources.Add(new ImageSource(isType, path));
        }
    }
}
