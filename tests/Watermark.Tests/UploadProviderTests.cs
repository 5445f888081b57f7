/*
 * Drives the Dropbox and OneDrive upload providers through connect, list, publish and deauthorise
 * against a local drive folder, and checks how Dropbox reads its OAuth redirect. The shared helper
 * prepares a Photos folder and a credential with a stored token. It then asserts each step's
 * effect on both the credential and the files on disk.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using DropNet;
using Microsoft.OneDrive.Sdk;
using Watermark.UploadProviders;
using Watermark.UploadProviders.Dropbox;
using Watermark.UploadProviders.Onedrive;
using Xunit;

namespace Watermark.Tests
{
    public class UploadProviderTests
    {
        private static void ConnectListPublishDisconnect(UploadProvider provider, string drive)
        {
            Directory.CreateDirectory(Path.Combine(drive, "Photos"));
            var credential = new UploadProviderCredential(provider) {Token = "stored-token", Enabled = true};
            var image = ProcessingTests.SaveImage(Path.Combine(ProcessingTests.TempFolder(), "out.png"), Color.Red);

            Assert.True(provider.ConnectAsync(credential).Result);
            Assert.True(credential.HasConnected);
            // Single fails unless the root lists exactly the Photos folder, so the drive folder
            // must hold nothing else.
            var folder = provider.GetFolderContentsAsync(credential).Result.Single();
            Assert.True(folder.IsFolder);
            Assert.Equal("/Photos", folder.Path);

            provider.PublishFileAsync(credential, folder, "out.png", image, true).Wait();
            Assert.True(File.Exists(Path.Combine(drive, "Photos", "out.png")));
            // Publishing writes into the drive folder on disk, and listing the folder afterwards
            // shows only the new file.
            Assert.Equal(new[] {"/Photos/out.png"}, provider.GetFolderContentsAsync(credential, folder).Result.Select(m => m.Path));

            // Deauthorise takes the credential by ref and clears its token, after which connecting
            // fails and HasConnected is false.
            Assert.True(provider.Deauthorise(ref credential).Result);
            Assert.Null(credential.Token);
            Assert.False(provider.ConnectAsync(credential).Result);
            Assert.False(credential.HasConnected);
        }

        [Fact]
        public void DropboxConnectsListsPublishesAndDisconnects()
        {
            // The static drive folder is set before the provider connects; the helper then reads
            // and writes files under it.
            DropNetClient.DriveFolder = ProcessingTests.TempFolder();
            ConnectListPublishDisconnect(UploadProvider.Providers.OfType<DropboxUploadProvider>().Single(), DropNetClient.DriveFolder);
        }

        [Fact]
        public void OneDriveConnectsListsPublishesAndDisconnects()
        {
            OneDriveClient.DriveFolder = ProcessingTests.TempFolder();
            ConnectListPublishDisconnect(UploadProvider.Providers.OfType<OnedriveUploadProvider>().Single(), OneDriveClient.DriveFolder);
        }

        [Fact]
        public void DropboxTakesTheTokenFromItsRedirectOnly()
        {
            var dropbox = UploadProvider.Providers.OfType<DropboxUploadProvider>().Single();
            const string redirect = "http://localhost/Watermark/dropbox";

            // A token is returned only from a fragment whose state matches the one passed in; an
            // error fragment gives null, and a different state throws.
            Assert.Equal("abc", dropbox.GetAccessToken("s1", redirect, new Uri(redirect + "#access_token=abc&token_type=bearer&state=s1")));
            Assert.Null(dropbox.GetAccessToken("s1", redirect, new Uri(redirect + "#error=access_denied&state=s1")));
            Assert.Throws<Exception>(() => dropbox.GetAccessToken("s1", redirect, new Uri(redirect + "#access_token=abc&state=forged")));
            Assert.False(dropbox.IsRedirectOK(new Uri(redirect + "#error=access_denied")));
        }
    }
}
