/*
 * Modal picker that hands a single symbol string back to its owner. A standard button, a
 * four-digit hex code point, and a typed or pasted character all lead to SelectSymbol.
 * SelectSymbol stores the string in SelectedSymbol, sets DialogResult to true and closes the
 * window. MainWindow inserts the symbol only when ShowDialog returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Globalization;
using Watermark.I8n;

namespace Watermark.Views
{
    /// <summary>
    /// Interaction logic for SymbolWindow.xaml
    /// </summary>
    public partial class SymbolWindow : System.Windows.Window
    {
        public SymbolWindow()
        {
            InitializeComponent();
        }


        /////////////////////////////////////////////////////////////////////
        public string SelectedSymbol { get; set; }

        /////////////////////////////////////////////////////////////////////
        private void StandardSymbol_Click(object sender, RoutedEventArgs e)
        {
            // The button's Content is the symbol text itself.
            SelectSymbol(((Button)sender).Content.ToString());
        }

        /////////////////////////////////////////////////////////////////////
        private void SelectSymbol(string symbol)
        {
            SelectedSymbol = symbol;
            // Setting DialogResult on a modally shown window already closes it, which is what
            // makes ShowDialog return true.
            DialogResult = true;
            Close();
        }

        /////////////////////////////////////////////////////////////////////
        private void InsertUnicode_Click(object sender, RoutedEventArgs e)
        {
            // Four hex digits outside the surrogate range D800-DFFF, which no character takes.
            if (!Regex.IsMatch(txtUnicode.Text, "^(?![dD][89a-fA-F])[0-9a-fA-F]{4}$"))
            {
                MessageBox.Show(Strings.PromptErrorSymbolUnicode, Strings.PromptTitleError, MessageBoxButton.OK, MessageBoxImage.Error);
                txtUnicode.SelectAll();
                txtUnicode.Focus();
            }
            else
            {
                // The regex has already checked four hex digits outside the surrogate range, so
                // the parsed value is a valid argument for ConvertFromUtf32. For example, "00A9"
                // parses to 169 and becomes a one-character string.
                SelectSymbol(Char.ConvertFromUtf32(int.Parse(txtUnicode.Text, NumberStyles.HexNumber)));
            }
        }

        /////////////////////////////////////////////////////////////////////
        private void InsertChar_Click(object sender, RoutedEventArgs e)
        {
            // An empty box does nothing, and only the first character is used.
            if (txtChar.Text.Length < 1) return;

            SelectSymbol(txtChar.Text.Substring(0, 1));
        }

        /////////////////////////////////////////////////////////////////////
        private void PasteChar_Click(object sender, RoutedEventArgs e)
        {
            if (!Clipboard.ContainsText()) return;
            // Only the first character of the clipboard text is kept.
            txtChar.Text = Clipboard.GetText().Substring(0,1);
        }

        /////////////////////////////////////////////////////////////////////
        private void LaunchCharMap_Click(object sender, RoutedEventArgs e)
        {
            // Starts the Windows Character Map by its executable name, so the user can copy a
            // character from it to paste here.
            Process.Start("charmap.exe");
        }
    }
}
