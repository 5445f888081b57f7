/*
 * Shows the metadata tags supported by the layer processor in a list. Inserting or double-clicking
 * a tag returns its key through SelectedTag with a true dialog result, while cancelling returns
 * false.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Watermark.Processing;

namespace Watermark.Views
{
    /// <summary>
    /// Interaction logic for MacroWindow.xaml
    /// </summary>
    public partial class MacroWindow
    {
        public MacroWindow()
        {
            InitializeComponent();
            // Each list item pairs the display text, Item1 of the dictionary value, with the
            // dictionary key; SelectedValuePath then makes that key the selected value.
            lbMacro.ItemsSource = LayerProcessor.GetSupportedMetadataTags()
                .Select(d => new {Name = d.Value.Item1, Tag = d.Key}).ToList();
            lbMacro.DisplayMemberPath = "Name";
            lbMacro.SelectedValuePath = "Tag";
        }

        public string SelectedTag { get; set; }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void btnInsert_Click(object sender, RoutedEventArgs e)
        {
            SelectData();
        }

        private void listBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            SelectData();
        }

        private void SelectData()
        {
            // With nothing selected, inserting or double-clicking does nothing: the dialog stays
            // open and SelectedTag keeps its old value.
            if (lbMacro.SelectedItem == null) return;
            SelectedTag = lbMacro.SelectedValue.ToString();
            DialogResult = true;
            Close();
        }
    }
}
