/*
 * Checks the model rules with no rendering: copies must be independent, and the validator's
 * messages and property names come out in a fixed order. It also covers duplicate image sources,
 * which files a folder source picks up, and that the three text alignment flags exclude each
 * other. Every test builds its objects fresh, and only the folder test touches the disk, in a new
 * temp folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Watermark.Lib;
using Watermark.Models;
using Watermark.UploadProviders;
using Xunit;

namespace Watermark.Tests
{
    public class ModelTests
    {
        [Fact]
        public void CopiedLayersAndProfilesAreIndependent()
        {
            var layer = new Layer();
            layer.TextColour.Colour = Color.Blue;
            var profile = new Profile();
            profile.UploadProviderCredentials.Add(new UploadProviderCredential(UploadProvider.Providers.First()) {Token = "token"});
            // Counts change events on the originals, so edits made to the copies must not reach
            // their handlers.
            var raised = 0;
            layer.PropertyChanged += (s, a) => raised++;
            profile.PropertyChanged += (s, a) => raised++;

            var layerCopy = layer.Clone();
            var profileCopy = profile.Clone();
            // Changing the copy's colour must leave the original's TextColour alone, so Clone has
            // to copy the colour wrapper, not share it.
            layerCopy.TextColour.Colour = Color.Red;
            layerCopy.Name = "Copy";
            // Credentials are copied one by one: enabling the copy's credential must leave the
            // original's disabled, while its token is carried over.
            profileCopy.UploadProviderCredentials[0].Enabled = true;
            profileCopy.Name = "Copy";

            Assert.Equal(Color.Blue, layer.TextColour.Colour);
            Assert.False(profile.UploadProviderCredentials[0].Enabled);
            Assert.Equal("token", profileCopy.UploadProviderCredentials[0].Token);
            Assert.Equal(0, raised);
        }

        [Fact]
        public void ValidatorReportsEachRule()
        {
            var validator = new SessionValidator();
            // An empty session breaks four rules. Each has a message, and they come in the order
            // sources, layers, profiles, then active profiles.
            var empty = validator.ValidateSession(new Session()).Select(e => e.ErrorMessage).ToList();
            Assert.DoesNotContain(null, empty);
            Assert.Equal(new[] {I8n.Strings.Val_ImageSource, I8n.Strings.Val_NoLayers, I8n.Strings.Val_NoProfiles, I8n.Strings.Val_NoActiveProfiles}, empty);

            var session = new Session();
            session.AddFile("a.jpg");
            session.Layers.Add(new Layer {TextCounterIncrement = 1});
            // Each flag sets up rules of its own. A layer counter increment needs a counter start.
            // Saving to file needs a destination. Renaming needs a prefix and a counter start and
            // increment. An enabled upload credential must have connected.
            var profile = new Profile {FileSaveToFileEnabled = true, FileRenameFiles = true, UploadEnable = true};
            profile.UploadProviderCredentials.Add(new UploadProviderCredential(UploadProvider.Providers.First()) {Enabled = true});
            // This credential is left disabled, so only the first one adds a HasConnected error.
            profile.UploadProviderCredentials.Add(new UploadProviderCredential(UploadProvider.Providers.Last()));
            session.Profiles.Add(profile);
            var errors = validator.ValidateSession(session).Select(e => e.PropertyName).ToList();
            // The errors are checked by property name, in order: layer rules come first, then the
            // profile's file rules, then upload.
            Assert.Equal(new[] {"TextCounterStart", "FileDestination", "FilePrefix", "FileCounterStart", "FileCounterIncrement", "HasConnected"}, errors);

            session.Layers[0].TextCounterStart = 1;
            profile.FileDestination = "out";
            profile.FilePrefix = "img";
            profile.FileCounterStart = 1;
            profile.FileCounterIncrement = 1;
            profile.UploadProviderCredentials[0].HasConnected = true;
            // Once every named property is set, the session validates with no errors at all.
            Assert.Empty(validator.ValidateSession(session));
        }

        [Fact]
        public void SessionKeepsOneSourcePerTypeAndPath()
        {
            var session = new Session();
            var changed = new List<string>();
            session.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            // A source is a duplicate only when both its type and its path match, so "x" as a file
            // and "x" as a folder count as two. Adding either one a second time is ignored.
            session.AddFile("x");
            session.AddFile("x");
            session.AddFolder("x");
            session.AddFolder("x");
            Assert.Equal(2, session.ImageSources.Count);
            // Every change event the session raised here names ImageSources.
            Assert.Equal(new[] {"ImageSources"}, changed.Distinct());
        }

        [Fact]
        public void FolderProcessListKeepsOnlyGivenExtensions()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            // The list should hold a.JPG, which shows the extension match ignores case, and
            // sub/d.jpg, which shows subfolders are searched. The .txt file should be left out.
            foreach (var name in new[] {"a.JPG", "b.png", "c.txt", Path.Combine("sub", "d.jpg")})
                File.WriteAllText(Path.Combine(folder, name), string.Empty);

            var list = new ImageSource(ImageSourceType.Folder, folder).GetProcessList(new[] {".jpg", ".png"});

            Assert.Equal(new[] {"a.JPG", "b.png", "d.jpg"}, list.Select(Path.GetFileName).OrderBy(n => n));
            // A file source whose extension is not in the list gives an empty list rather than the
            // file itself.
            Assert.Empty(new ImageSource(ImageSourceType.File, Path.Combine(folder, "c.txt")).GetProcessList(new[] {".jpg"}));
        }

        [Fact]
        public void LayerAlignmentsExcludeEachOther()
        {
            var layer = new Layer();
            // A new layer is left-justified, and setting any of the three alignment flags clears
            // the other two.
            Assert.True(layer.TextJustifyLeft);
            layer.TextJustifyCentre = true;
            Assert.False(layer.TextJustifyLeft);
            layer.TextJustifyRight = true;
            Assert.Equal(new[] {false, false, true}, new[] {layer.TextJustifyLeft, layer.TextJustifyCentre, layer.TextJustifyRight});
        }
    }
}
