/*
 * Checks the main window's XAML bindings against the model types by reflection. Binding paths are
 * pulled from the XAML with a regular expression. Each path is then walked segment by segment from
 * a root type chosen by its first segment. A path with an unknown root must be a single property
 * of one of the listed item types.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Watermark.Models;
using Watermark.UploadProviders;
using Xunit;

namespace Watermark.Tests
{
    public class ScreenBindingTests
    {
        private static readonly string Views = Path.Combine(Path.GetDirectoryName(new Uri(typeof(ScreenBindingTests).Assembly.CodeBase).LocalPath),
            "..", "..", "..", "..", "..", "src", "Watermark", "Views");

        /// <summary>
        /// Every binding path of the main window names a property of the model it is bound to: the
        /// window's WApp, CurrentLayer and CurrentProfile, or the item of a grid, menu or list.
        /// </summary>
        [Fact]
        public void MainWindowBindingsResolveAgainstTheModels()
        {
            var xaml = File.ReadAllText(Path.Combine(Views, "MainWindow.xaml"));
            // Captures the path after "{Binding " or "{Binding Path=", stopping at the first
            // comma, space or brace, and drops RelativeSource bindings and any with ElementName
            // before the closing brace. For example, {Binding CurrentLayer.LayerPosition,
            // Mode=TwoWay} yields CurrentLayer.LayerPosition.
            var paths = Regex.Matches(xaml, @"\{Binding (?:Path=)?([A-Za-z.]+)(?<element>[^}]*ElementName)?")
                .Cast<Match>().Where(m => !m.Groups["element"].Success && m.Groups[1].Value != "RelativeSource").Select(m => m.Groups[1].Value).Distinct().ToList();
            // These guard against a pattern that matches nothing, which would let the loop below
            // pass vacuously.
            Assert.Contains("CurrentLayer.LayerPosition", paths);
            Assert.Contains("CurrentProfile.UploadProviderCredentials", paths);

            var itemTypes = new[] {typeof(Layer), typeof(Profile), typeof(ImageSource), typeof(UploadProviderCredential), typeof(Template), typeof(UploadProvider)};
            foreach (var path in paths)
            {
                var parts = path.Split('.');
                var root = parts[0] == "CurrentLayer" ? typeof(Layer) : parts[0] == "CurrentProfile" ? typeof(Profile) : parts[0] == "WApp" ? typeof(WApp) : null;
                if (root == null)
                {
                    Assert.True(parts.Length == 1 && itemTypes.Any(t => t.GetProperty(path) != null), "Unresolved item binding: " + path);
                    continue;
                }

                var type = root;
                foreach (var part in parts.Skip(1))
                {
                    // Each segment resolves on the previous property's type, so LayerPosition is
                    // looked up on Layer; a bare WApp skips the loop and passes.
                    var property = type.GetProperty(part, BindingFlags.Public | BindingFlags.Instance);
                    Assert.True(property != null, "Unresolved binding: " + path);
                    type = property.PropertyType;
                }
            }
        }
    }
}
