/*
 * Wraps a System.Drawing.Color so that bindings get change notifications and XML serialization
 * stores the colour as a packed ARGB integer.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

[Serializable]
public class ObservableColour : INotifyPropertyChanged
{
    private Color _colour;

    /// <summary>
    /// Kept out of XML; the public read-write Argb integer is what XmlSerializer writes and reads
    /// back.
    /// </summary>
    [XmlIgnore]
    public Color Colour
    {
        get { return _colour; }
        set
        {
            // An equal colour returns early, so no event fires.
            if (value.Equals(_colour))
                return;
            
            _colour = value;
            OnPropertyChanged();
            // Argb is derived from Colour, so its listeners are told too.
            OnPropertyChanged("Argb");
        }
    }

    public int Argb
    {
        get { return Colour.ToArgb(); }
        set
        {
            Colour = Color.FromArgb(value);
            OnPropertyChanged();
        }
    }

    #region Property Changed
    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName]string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion
}
