/*
 * Returns one character to the caller through SelectedCharacter with DialogResult true, taken from
 * a preset symbol button, a hexadecimal code point, or the first character of typed or pasted
 * text; every path ends in Accept.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using log4net;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

public partial class UnicodeInputWindow : Window
{
    public UnicodeInputWindow()
    {
        InitializeComponent();
    }

    public string SelectedCharacter { get; set; }

    private void CharacterButton_Click(object sender, RoutedEventArgs e)
    {
        Accept(((Button)sender).Content.ToString());
    }

    private void Accept(string character)
    {
        SelectedCharacter = character;
        DialogResult = true;
        Close();
    }

    private void InsertHexButton_Click(object sender, RoutedEventArgs e)
    {
        if (!Regex.IsMatch(HexInputBox.Text, Module1.aq<string>(2689771327u))
            || !int.TryParse(HexInputBox.Text, NumberStyles.HexNumber, null, out int codePoint)
            || codePoint > 0x10FFFF || (codePoint >= 0xD800 && codePoint <= 0xDFFF))
        {
            MessageBox.Show(ResourceStrings.LocalizedText079, ResourceStrings.LocalizedText091, MessageBoxButton.OK, MessageBoxImage.Hand);
            HexInputBox.SelectAll();
            HexInputBox.Focus();
            return;
        }
        // The text is read as a hexadecimal code point, so 00A9 gives 169 and the string ©; values
        // above 10FFFF or in the surrogate range, which ConvertFromUtf32 refuses, get the message
        // above.
        Accept(char.ConvertFromUtf32(codePoint));
    }

    private void FirstCharButton_Click(object sender, RoutedEventArgs e)
    {
        if (TextInputBox.Text.Length < 1)
        {
            return;
        }
        Accept(TextInputBox.Text.Substring(0, 1));
    }

    private void PasteButton_Click(object sender, RoutedEventArgs e)
    {
        if (!System.Windows.Clipboard.ContainsText())
        {
            return;
        }
        // Keeps just the first char of the clipboard text without accepting it; FirstCharButton
        // must still be pressed.
        TextInputBox.Text = System.Windows.Clipboard.GetText().Substring(0, 1);
    }

    private void HelpButton_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(Module1.ar<string>(1110095952u));
    }
}
