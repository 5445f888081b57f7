// Stand-in for the Extended.Wpf.Toolkit package (not served here): IntegerUpDown as a text box
// that holds a whole number within Minimum and Maximum, with the bindable Value the screens use.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class IntegerUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(int?),
            typeof(IntegerUpDown), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((IntegerUpDown) d).Text = e.NewValue?.ToString()));

        public IntegerUpDown()
        {
            TextChanged += (s, e) =>
            {
                int parsed;
                if (int.TryParse(Text, out parsed))
                    Value = parsed < Minimum ? Minimum : parsed > Maximum ? Maximum : parsed;
                else if (string.IsNullOrWhiteSpace(Text)) Value = null;
            };
        }

        public int Minimum { get; set; } = int.MinValue;

        public int Maximum { get; set; } = int.MaxValue;

        public int? Value
        {
            get { return (int?) GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }
    }
}
