/*
 * Plain data holder for an available update: its version, download link, change log and a Silent
 * flag.
 */
using System.Reflection;

namespace Watermark.Models
{
    [Obfuscation(Exclude = true)]
    public class UpdateNotification
    {
        public string ProductVersion { get; set; }
        public string UpdateUrl { get; set; }
        public string ChangeLog { get; set; }
        public bool Silent { get; set; }
    }
}
