// Stand-in for the FontAwesome.WPF package (not served here): the icon names the upload providers
// use and a control that shows the chosen icon's name, where the package draws its glyph.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.fontawesome.io/icons/", "FontAwesome.WPF")]

namespace FontAwesome.WPF
{
    public enum FontAwesomeIcon
    {
        None,
        Dropbox,
        Google,
        Windows
    }

    public class FontAwesome : TextBlock
    {
        private FontAwesomeIcon _icon;

        public FontAwesomeIcon Icon
        {
            get { return _icon; }
            set
            {
                _icon = value;
                Text = value.ToString();
            }
        }
    }
}
