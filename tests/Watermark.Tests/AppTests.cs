/*
 * Drives a WApp end to end: each test points the Templates location setting at a fresh temp folder
 * before building the app. The first test edits a new session, saves it, starts another and loads
 * the saved file back, checking the dirty flag and window title after each step. The second test
 * checks which saved sessions count as templates and what applying one keeps of the user's layers.
 * Test data comes from ProcessingTests' helpers.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using log4net;
using Watermark.Models;
using Watermark.Properties;
using Watermark.UploadProviders;
using Xunit;

namespace Watermark.Tests
{
    public class AppTests
    {
        /// <summary>
        /// Sets TemplatesLocation before construction, so the new app scans that folder for
        /// templates; the finally block puts back the caller's synchronisation context even if the
        /// constructor throws.
        /// </summary>
        private static WApp StartApp(string templatesFolder)
        {
            Settings.Default["TemplatesLocation"] = templatesFolder;
            // The delayed update check runs on a BackgroundWorker, whose pending operation xunit's
            // synchronisation context would wait for at the end of the test.
            var context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                return new WApp(LogManager.GetLogger("Tests"), new Bitmap(10, 10), ImageFormat.Jpeg.Guid);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }

        [Fact]
        public void SessionsAreStartedSavedAndLoaded()
        {
            var folder = ProcessingTests.TempFolder();
            var app = StartApp(folder);
            // A new app starts clean, and its title shows the name for an unsaved file.
            Assert.False(app.SessionDirty);
            Assert.Equal(WApp.AppName + " - " + I8n.Strings.NewFilename, app.AppTitle);

            var session = app.CurrentSession;
            session.AddFile(@"C:\images\a.jpg");
            session.AddFolder(@"C:\images\batch");
            var layer = new Layer {Name = "Mine", TextWatermarkText = "(c) me", LayerPosition = LayerPosition.Top_Centre, TextStyle = TextStyle.Embossed};
            layer.TextColour.Colour = Color.FromArgb(200, 10, 20, 30);
            session.Layers.Add(layer);
            var profile = new Profile {Name = "Web", FileDestination = @"C:\out", ImageFormatOutputFormat = Guid.NewGuid()};
            var provider = UploadProvider.Providers.First();
            profile.UploadProviderCredentials.Add(new UploadProviderCredential(provider)
                {Token = "token", Enabled = true, UploadDestination = new UploadMetadata {Path = "/Photos", Name = "Photos", IsFolder = true}});
            session.Profiles.Add(profile);
            // Any edit to the current session's sources, layers or profiles marks it dirty, and
            // the title then gets a trailing "*".
            Assert.True(app.SessionDirty);
            Assert.EndsWith("*", app.AppTitle);

            var path = Path.Combine(folder, "job.wmk");
            app.SaveSessionAs(path);
            // Saving under a path clears the dirty flag and puts that path in the title in place
            // of the unsaved name.
            Assert.False(app.SessionDirty);
            Assert.Equal(WApp.AppName + " - " + path, app.AppTitle);

            app.NewSession();
            Assert.Empty(app.CurrentSession.Layers);
            // Another program reading the file lets it be read only.
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                app.LoadSession(path);
            var loaded = app.CurrentSession;
            // The loaded session keeps its guid and the order of its sources, so a file source is
            // still followed by a folder source.
            Assert.Equal(session.SessionGuid, loaded.SessionGuid);
            Assert.Equal(new[] {ImageSourceType.File, ImageSourceType.Folder}, loaded.ImageSources.Select(s => s.ImageSourceType).ToArray());
            Assert.Equal(@"C:\images\batch", loaded.ImageSources[1].SourceLocation);
            var loadedLayer = loaded.Layers.Single();
            Assert.Equal("(c) me", loadedLayer.TextWatermarkText);
            Assert.Equal(LayerPosition.Top_Centre, loadedLayer.LayerPosition);
            Assert.Equal(TextStyle.Embossed, loadedLayer.TextStyle);
            // Colours are compared through ToArgb because System.Drawing.Color equality also
            // compares how a colour was made, not just its channel values.
            Assert.Equal(layer.TextColour.Colour.ToArgb(), loadedLayer.TextColour.Colour.ToArgb());
            var loadedProfile = loaded.Profiles.Single();
            Assert.Equal(profile.ImageFormatOutputFormat, loadedProfile.ImageFormatOutputFormat);
            var credential = loadedProfile.GetCredential(provider);
            Assert.Equal("token", credential.Token);
            Assert.Equal("/Photos", credential.UploadDestination.Path);
            // The credential points to the same provider instance as UploadProvider.Providers, not
            // to a copy rebuilt from the file.
            Assert.Same(provider, credential.Provider);
            Assert.Equal(path, app.CurrentSessionPath);
            Assert.False(app.SessionDirty);
            // Assert.Throws needs exactly Exception here, not a subtype, so a failed load must
            // surface as a plain Exception.
            Assert.Throws<Exception>(() => app.LoadSession(Path.Combine(folder, "missing.wmk")));
        }

        [Fact]
        public void TemplatesAreFoundAndAppliedKeepingTheUsersText()
        {
            var folder = ProcessingTests.TempFolder();
            // A template is just a saved session, written here by a second app built with the
            // parameterless constructor.
            var template = new WApp();
            template.CurrentSession.Layers.Add(new Layer {Name = "Caption", TextWatermarkText = "Sample", LayerPosition = LayerPosition.Top_Left});
            template.CurrentSession.Layers.Add(new Layer {Name = "Frame", BorderWidthPercent = 3});
            template.SaveSessionAs(Path.Combine(folder, "tpl_Portrait.wmk"));
            ProcessingTests.SaveImage(Path.Combine(folder, "tpl_Portrait.png"), Color.Gray);
            // Saved without a matching image, so it must not show up as a template.
            template.SaveSessionAs(Path.Combine(folder, "tpl_NoImage.wmk"));

            var app = StartApp(folder);
            // Only tpl_Portrait.wmk has a same-named image beside it, and the listed name drops
            // the "tpl_" prefix.
            Assert.Equal(new[] {"Portrait"}, app.Templates.Select(t => t.TemplateName));

            app.CurrentSession.Layers.Add(new Layer {TextWatermarkText = "(c) me"});
            app.ApplyTemplate(app.Templates[0]);

            // Applying a template replaces the layers with the template's own, in its order.
            Assert.Equal(new[] {"Caption", "Frame"}, app.CurrentSession.Layers.Select(l => l.Name));
            // The user's text takes the place of the template's "Sample" in the first layer, while
            // the Frame layer, which had no text, stays without any.
            Assert.Equal("(c) me", app.CurrentSession.Layers[0].TextWatermarkText);
            Assert.Null(app.CurrentSession.Layers[1].TextWatermarkText);
        }
    }
}
