/*
 * Holds a template's name, its session and the path to its image.
 */
namespace Watermark.Models
{
    public class Template
    {
        public string TemplateName { get; set; }
        public Session Session { get; set; }
        public string TemplateImagePath { get; set; }
    }
}
