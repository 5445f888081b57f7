using System;
using Color = System.Drawing.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Microsoft.Win32;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Media;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Brush = System.Windows.Media.Brush;
using MediaColor = System.Windows.Media.Color;
using MediaColorConverter = System.Windows.Media.ColorConverter;
using Point = System.Windows.Point;

[Serializable]
public class ObservableColour : INotifyPropertyChanged
{
    private Color _colour;

    [XmlIgnore]
    public Color Colour
    {
        get { return _colour; }
        set
        {
            if (value.Equals(_colour))
                return;
            
            _colour = value;
            OnPropertyChanged();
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
    public event PropertyChangedEventHandler PropertyChanged2;

    event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
    {
        add { PropertyChanged2 += value; }
        remove { PropertyChanged2 -= value; }
    }

    protected virtual void OnPropertyChanged([CallerMemberName]string propertyName = null)
    {
        PropertyChanged2?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion
}
