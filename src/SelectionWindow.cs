/*
 * Lets the user pick one metadata tag from WatermarkRenderer's tag map and exposes its key through
 * SelectedKey once the dialog returns true.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

public partial class SelectionWindow : Window
{
    private string selectedKey;

    public SelectionWindow()
    {
        InitializeComponent();

        // Each map entry becomes a choice that displays the first item of its value tuple and
        // carries the map key as its value.
        choiceList.ItemsSource = WatermarkRenderer.GetMetadataTagMap().Select(e => new ChoiceItem<string, string>(e.Value.Item1, e.Key)).ToList();
        choiceList.DisplayMemberPath = Module1.aq<string>(718126331u);
        choiceList.SelectedValuePath = Module1.ao<string>(3113202690u);
    }

    public string SelectedKey
    {
        get => selectedKey;
        set => selectedKey = value;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        AcceptSelection();
    }

    private void ChoiceList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        AcceptSelection();
    }

    /// <summary>
    /// The OK button and a double-click both call this. With nothing selected it does nothing and
    /// the dialog stays open.
    /// </summary>
    private void AcceptSelection()
    {
        if (choiceList.SelectedItem != null)
        {
            SelectedKey = choiceList.SelectedValue.ToString();
            DialogResult = true;
            Close();
        }
    }
}
