/*
 * Wraps a System.Drawing.Color so that it can be stored in XML as an integer ARGB value and so
 * that colour edits raise change notifications.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Xml.Serialization;

namespace Watermark.Models
{
    [Serializable]
    public class ColourWrapper : INotifyPropertyChanged
    {
        private Color _colour;

        /// <summary>
        /// XmlSerializer stores the colour through Argb instead. For example, Argb -65536
        /// (0xFFFF0000) reads back as opaque red, but as an unnamed colour.
        /// </summary>
        [XmlIgnore]
        public Color Colour
        {
            get { return _colour; }
            set
            {
                if (value.Equals(_colour)) return;
                _colour = value;
                OnPropertyChanged("Colour");
                OnPropertyChanged("Argb");
            }
        }

        public int Argb
        {
            get { return Colour.ToArgb(); }
            set
            {
                Colour = Color.FromArgb(value);
                OnPropertyChanged("Argb");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
