using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using log4net;
using Watermark.Models;
using Watermark.Properties;
using Xunit;

namespace Watermark.Tests
{
    public class AppTests
    {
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
            Assert.False(app.SessionDirty);
            Assert.Equal(WApp.AppName + " - " + I8n.Strings.NewFilename, app.AppTitle);

            app.CurrentSession.Layers.Add(new Layer {Name = "Mine", TextWatermarkText = "(c) me"});
            Assert.True(app.SessionDirty);
            Assert.EndsWith("*", app.AppTitle);

            var path = Path.Combine(folder, "job.wmk");
            app.SaveSessionAs(path);
            Assert.False(app.SessionDirty);
            Assert.Equal(WApp.AppName + " - " + path, app.AppTitle);

            app.NewSession();
            Assert.Empty(app.CurrentSession.Layers);
            app.LoadSession(path);
            Assert.Equal("(c) me", app.CurrentSession.Layers.Single().TextWatermarkText);
            Assert.Equal(path, app.CurrentSessionPath);
            Assert.False(app.SessionDirty);
            Assert.Throws<Exception>(() => app.LoadSession(Path.Combine(folder, "missing.wmk")));
        }

        [Fact]
        public void TemplatesAreFoundAndAppliedKeepingTheUsersText()
        {
            var folder = ProcessingTests.TempFolder();
            var template = new WApp();
            template.CurrentSession.Layers.Add(new Layer {Name = "Caption", TextWatermarkText = "Sample", LayerPosition = LayerPosition.Top_Left});
            template.CurrentSession.Layers.Add(new Layer {Name = "Frame", BorderWidthPercent = 3});
            template.SaveSessionAs(Path.Combine(folder, "tpl_Portrait.wmk"));
            ProcessingTests.SaveImage(Path.Combine(folder, "tpl_Portrait.png"), Color.Gray);
            template.SaveSessionAs(Path.Combine(folder, "tpl_NoImage.wmk"));

            var app = StartApp(folder);
            Assert.Equal(new[] {"Portrait"}, app.Templates.Select(t => t.TemplateName));

            app.CurrentSession.Layers.Add(new Layer {TextWatermarkText = "(c) me"});
            app.ApplyTemplate(app.Templates[0]);

            Assert.Equal(new[] {"Caption", "Frame"}, app.CurrentSession.Layers.Select(l => l.Name));
            Assert.Equal("(c) me", app.CurrentSession.Layers[0].TextWatermarkText);
            Assert.Null(app.CurrentSession.Layers[1].TextWatermarkText);
        }
    }
}
