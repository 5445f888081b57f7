using System;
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
        public void SessionSurvivesSaveAndLoad()
        {
            var session = new Session();
            session.AddFile(@"C:\images\a.jpg");
            session.AddFolder(@"C:\images\batch");
            var layer = new Layer {Name = "Copyright", TextWatermarkText = "(c) me", LayerPosition = LayerPosition.Top_Centre, TextStyle = TextStyle.Embossed};
            layer.TextColour.Colour = Color.FromArgb(200, 10, 20, 30);
            session.Layers.Add(layer);
            var profile = new Profile {Name = "Web", FileDestination = @"C:\out", ImageFormatOutputFormat = Guid.NewGuid()};
            var provider = UploadProvider.Providers.First();
            profile.UploadProviderCredentials.Add(new UploadProviderCredential(provider)
                {Token = "token", Enabled = true, UploadDestination = new UploadMetadata {Path = "/Photos", Name = "Photos", IsFolder = true}});
            session.Profiles.Add(profile);

            var stream = new MemoryStream();
            new SessionSerialiser().Serialise(session, stream);
            stream.Position = 0;
            var loaded = new SessionSerialiser().Deserialise(stream);

            Assert.Equal(session.SessionGuid, loaded.SessionGuid);
            Assert.Equal(new[] {ImageSourceType.File, ImageSourceType.Folder}, loaded.ImageSources.Select(s => s.ImageSourceType).ToArray());
            Assert.Equal(@"C:\images\batch", loaded.ImageSources[1].SourceLocation);
            var loadedLayer = loaded.Layers.Single();
            Assert.Equal("(c) me", loadedLayer.TextWatermarkText);
            Assert.Equal(LayerPosition.Top_Centre, loadedLayer.LayerPosition);
            Assert.Equal(TextStyle.Embossed, loadedLayer.TextStyle);
            Assert.Equal(layer.TextColour.Colour.ToArgb(), loadedLayer.TextColour.Colour.ToArgb());
            var loadedProfile = loaded.Profiles.Single();
            Assert.Equal(profile.ImageFormatOutputFormat, loadedProfile.ImageFormatOutputFormat);
            var credential = loadedProfile.UploadProviderCredentials.Single();
            Assert.Equal("token", credential.Token);
            Assert.Equal("/Photos", credential.UploadDestination.Path);
            Assert.Same(provider, credential.Provider);
        }

        [Fact]
        public void ValidatorReportsEachRule()
        {
            var validator = new SessionValidator();
            var empty = validator.ValidateSession(new Session()).Select(e => e.ErrorMessage).ToList();
            Assert.DoesNotContain(null, empty);
            Assert.Equal(new[] {I8n.Strings.Val_ImageSource, I8n.Strings.Val_NoLayers, I8n.Strings.Val_NoProfiles, I8n.Strings.Val_NoActiveProfiles}, empty);

            var session = new Session();
            session.AddFile("a.jpg");
            session.Layers.Add(new Layer {TextCounterIncrement = 1});
            var profile = new Profile {FileSaveToFileEnabled = true, FileRenameFiles = true, UploadEnable = true};
            profile.UploadProviderCredentials.Add(new UploadProviderCredential(UploadProvider.Providers.First()) {Enabled = true});
            profile.UploadProviderCredentials.Add(new UploadProviderCredential(UploadProvider.Providers.Last()));
            session.Profiles.Add(profile);
            var errors = validator.ValidateSession(session).Select(e => e.PropertyName).ToList();
            Assert.Equal(new[] {"TextCounterStart", "FileDestination", "FilePrefix", "FileCounterStart", "FileCounterIncrement", "HasConnected"}, errors);

            session.Layers[0].TextCounterStart = 1;
            profile.FileDestination = "out";
            profile.FilePrefix = "img";
            profile.FileCounterStart = 1;
            profile.FileCounterIncrement = 1;
            profile.UploadProviderCredentials[0].HasConnected = true;
            Assert.Empty(validator.ValidateSession(session));
        }

        [Fact]
        public void SessionKeepsOneSourcePerTypeAndPath()
        {
            var session = new Session();
            session.AddFile("x");
            session.AddFile("x");
            session.AddFolder("x");
            session.AddFolder("x");
            Assert.Equal(2, session.ImageSources.Count);
        }

        [Fact]
        public void FolderProcessListKeepsOnlyGivenExtensions()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            foreach (var name in new[] {"a.JPG", "b.png", "c.txt", Path.Combine("sub", "d.jpg")})
                File.WriteAllText(Path.Combine(folder, name), string.Empty);

            var list = new ImageSource(ImageSourceType.Folder, folder).GetProcessList(new[] {".jpg", ".png"});

            Assert.Equal(new[] {"a.JPG", "b.png", "d.jpg"}, list.Select(Path.GetFileName).OrderBy(n => n));
            Assert.Empty(new ImageSource(ImageSourceType.File, Path.Combine(folder, "c.txt")).GetProcessList(new[] {".jpg"}));
        }

        [Fact]
        public void LayerAlignmentsExcludeEachOther()
        {
            var layer = new Layer();
            Assert.True(layer.TextJustifyLeft);
            layer.TextJustifyCentre = true;
            Assert.False(layer.TextJustifyLeft);
            layer.TextJustifyRight = true;
            Assert.Equal(new[] {false, false, true}, new[] {layer.TextJustifyLeft, layer.TextJustifyCentre, layer.TextJustifyRight});
        }
    }
}
