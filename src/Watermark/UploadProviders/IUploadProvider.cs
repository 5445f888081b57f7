/*
 * Declares what an upload provider offers: its identity and icon for the screens, flags for what
 * it needs and supports, busy and error state with change notification, and async calls to
 * connect, authorise, deauthorise, list a folder and publish a file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using FontAwesome.WPF;

namespace Watermark.UploadProviders
{
    /// <summary>
    /// What the screens and the processor use of an upload provider.
    /// </summary>
    public interface IUploadProvider : INotifyPropertyChanged
    {
        Guid ProviderGuid { get; }
        string ProviderName { get; }
        FontAwesomeIcon ProviderIcon { get; }
        bool Enabled { get; }
        bool RequiresUri { get; }
        bool SupportsDestination { get; }
        UploadMetadata Root { get; }
        bool IsBusy { get; }
        string LastConnectError { get; }

        Task<bool> ConnectAsync(UploadProviderCredential credential);
        /// <summary>
        /// The credential is passed by ref, so an implementation may replace the caller's
        /// credential object, not only change its fields.
        /// </summary>
        bool Authorise(string uri, ref UploadProviderCredential credential);
        Task<bool> Deauthorise(ref UploadProviderCredential credential);
        Task<IEnumerable<UploadMetadata>> GetFolderContentsAsync(UploadProviderCredential credential, UploadMetadata root = null);
        /// <summary>
        /// Processor waits on this task once for each enabled credential, passing the output file's
        /// name and overwrite set to true.
        /// </summary>
        Task PublishFileAsync(UploadProviderCredential credential, UploadMetadata root, string filename, string sourceFilePath, bool overwrite);
    }
}
