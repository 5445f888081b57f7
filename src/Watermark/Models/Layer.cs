/*
 * Holds every setting for one watermark layer (position, repetition, transparency, border, cross,
 * text, image and barcode) as properties that raise PropertyChanged only when their value actually
 * changes. The five ColourWrapper properties pass their wrapper's change events on as a change of
 * the layer property, so a colour edit looks like any other layer edit to listeners. Read-only
 * properties derive the localized position label, the alpha value and a 0–1 opacity from the
 * stored settings and are left out of XML. Clone makes the copies, each with its own colours, that
 * WApp.ApplyTemplate puts into a session.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Xml.Serialization;
using Watermark.I8n;

namespace Watermark.Models
{
    /// <summary>
    /// Layer structure which holds image layer data (colour, watermark text etc.)
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class Layer : INotifyPropertyChanged
    {
        #region Private Members

        /// <summary>
        /// Backing fields for the properties below. Writing them directly skips the change
        /// notification that listeners rely on.
        /// </summary>
        private string _barcodeContent;
        private int _barcodeSizePercent;
        private ColourWrapper _borderColour;
        private int _borderIndentPercent;
        private int _borderWidthPercent;
        private ColourWrapper _crossColour;
        private int _crossThicknessPercent;
        private bool _enabled;
        private bool _imageConvertToGreyscale;
        private bool _imageEmboss;
        private int _imageEmbossDepth;
        private int _imageSizePercent;
        private string _imageSource;
        private LayerPosition _layerPosition;
        private string _name;
        private int _offsetX;
        private int _offsetY;
        private bool _repeatHorizontally;
        private bool _repeatVertically;
        private int _textAngle;
        private bool _textBold;
        private ColourWrapper _textBorderColour;
        private int _textBorderWidth;
        private ColourWrapper _textColour;
        private int _textCounterIncrement;
        private bool _textCounterPreserve;
        private int? _textCounterStart;
        private string _textFont;
        private bool _textItalic;
        private bool _textJustifyCentre;
        private bool _textJustifyLeft;
        private bool _textJustifyRight;
        private bool _textSizePercentageOfImage;
        private float _textSizeUnits;
        private bool _textSmooth;
        private TextStyle _textStyle;
        private bool _textUnderline;
        private string _textWatermarkText;
        private int _transparency;
        private ColourWrapper _transparencyColour;
        private bool _transparencyCustom;

        #endregion

        #region Public Methods

        /// <summary>
        ///     Create a new Layer
        /// </summary>
        public Layer()
        {
            // Each colour property gets its own wrapper, so none of the five is null on a new
            // layer. Each wrapper starts with the default Color, whose ARGB value is 0.
            TransparencyColour = new ColourWrapper();
            BorderColour = new ColourWrapper();
            CrossColour = new ColourWrapper();
            TextColour = new ColourWrapper();
            TextBorderColour = new ColourWrapper();
            // Left is the default alignment. Its setter clears centre and right, so a new layer
            // has exactly one alignment set.
            TextJustifyLeft = true;
        }

        /// <summary>
        /// User-friendly name of layer.
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                // Like the other simple setters, assigning the current value returns early and
                // raises no event.
                if (value == _name) return;
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        /// <summary>
        /// Set layer enabled.
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                if (value == _enabled) return;
                _enabled = value;
                OnPropertyChanged("Enabled");
            }
        }

        /// <summary>
        ///     Position in grid or coordinates of layer.
        /// </summary>
        public LayerPosition LayerPosition
        {
            get { return _layerPosition; }
            set
            {
                // LayerPositionDescription is computed from this value, so its change is announced
                // too, and bound labels refresh with the position.
                if (value == _layerPosition) return;
                _layerPosition = value;
                OnPropertyChanged("LayerPosition");
                OnPropertyChanged("LayerPositionDescription");
            }
        }


        /// <summary>
        ///     Offset x
        /// </summary>
        public int OffsetX
        {
            get { return _offsetX; }
            set
            {
                // No range check is applied. Negative or large offsets are stored as given.
                if (value == _offsetX) return;
                _offsetX = value;
                OnPropertyChanged("OffsetX");
            }
        }

        /// <summary>
        ///     Offset Y
        /// </summary>
        public int OffsetY
        {
            get { return _offsetY; }
            set
            {
                if (value == _offsetY) return;
                _offsetY = value;
                OnPropertyChanged("OffsetY");
            }
        }

        /// <summary>
        ///     Repeat Vertically
        /// </summary>
        public bool RepeatVertically
        {
            get { return _repeatVertically; }
            set
            {
                if (value == _repeatVertically) return;
                _repeatVertically = value;
                OnPropertyChanged("RepeatVertically");
            }
        }

        /// <summary>
        ///     Repeat Horizontally
        /// </summary>
        public bool RepeatHorizontally
        {
            get { return _repeatHorizontally; }
            set
            {
                if (value == _repeatHorizontally) return;
                _repeatHorizontally = value;
                OnPropertyChanged("RepeatHorizontally");
            }
        }

        #endregion

        #region Layer Colours

        /// <summary>
        ///     Transparency of layer. Ranges between 0 and 100%, with 100% being full transparency.
        /// </summary>
        public int Transparency
        {
            get { return _transparency; }
            set
            {
                // Stored as a percentage with no range check. TransparencyAlpha and
                // TransparencyFloat convert it: 40 gives alpha ceil(2.55 × 60) = 153 and float
                // 0.6, 0 gives 255 and 1.0, and 100 gives 0 and 0.0. Math.Ceiling lifts a product
                // that floating point leaves just below a whole number back up to it. Neither
                // derived property raises its own event, so listeners re-read them when
                // Transparency changes.
                if (value == _transparency) return;
                _transparency = value;
                OnPropertyChanged("Transparency");
            }
        }

        /// <summary>
        /// Indicates whether the transparency uses a custom colour instead of the 'see-through' effect.
        /// </summary>
        public bool TransparencyCustom
        {
            get { return _transparencyCustom; }
            set
            {
                if (value == _transparencyCustom) return;
                _transparencyCustom = value;
                OnPropertyChanged("TransparencyCustom");
            }
        }

        /// <summary>
        ///     Transparency colour - used when watermark layer is subtracted from the image.
        /// </summary>
        public ColourWrapper TransparencyColour
        {
            get { return _transparencyColour; }
            set
            {
                // ColourWrapper does not override Equals, so this compares references: assigning a
                // different wrapper with the same colour still replaces it and raises a change.
                // From then on, edits inside the new wrapper surface as a TransparencyColour
                // change.
                if (value.Equals(_transparencyColour)) return;
                _transparencyColour = value;
                TransparencyColour.PropertyChanged += (sender, args) => OnPropertyChanged("TransparencyColour");
                OnPropertyChanged("TransparencyColour");
            }
        }

        #endregion

        #region Computed properties

        /// <summary>
        ///     Layer Position
        /// </summary>
        [XmlIgnore]
        public string LayerPositionDescription
        {
            get
            {
                // Maps each of the nine grid positions to its localized label. Any other
                // LayerPosition value throws ArgumentOutOfRangeException.
                switch (LayerPosition)
                {
                    case LayerPosition.Top_Left:
                        return Strings.PositionTopLeft;
                    case LayerPosition.Top_Centre:
                        return Strings.PositionTopCentre;
                    case LayerPosition.Top_Right:
                        return Strings.PositionTopRight;
                    case LayerPosition.Middle_Left:
                        return Strings.PositionMiddleLeft;
                    case LayerPosition.Middle_Centre:
                        return Strings.PositionMiddleCentre;
                    case LayerPosition.Middle_Right:
                        return Strings.PositionMiddleRight;
                    case LayerPosition.Bottom_Left:
                        return Strings.PositionBottomLeft;
                    case LayerPosition.Bottom_Centre:
                        return Strings.PositionBottomCentre;
                    case LayerPosition.Bottom_Right:
                        return Strings.PositionBottomRight;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Transparency as 0-255 value.
        /// </summary>
        [XmlIgnore]
        public int TransparencyAlpha => (int) Math.Ceiling(2.55*(100 - Transparency));

        /// <summary>
        /// Transparency as float
        /// </summary>
        [XmlIgnore]
        public float TransparencyFloat => (100 - Transparency)/(float) 100;

        /// <summary>
        /// Original text counter start value, preserved for counter derivation back from preview.
        /// </summary>
        [XmlIgnore]
        public int? OriginalTextCounterStart { get; set; }

        #endregion


        /// <summary>
        ///     Raised when properties change.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        ///     Creates a copy of the current layer.
        /// </summary>
        /// <returns></returns>
        public virtual Layer Clone()
        {
            // MemberwiseClone copies every field as it is. The copy then drops the source's
            // subscribers and gets its own ColourWrapper objects with the same colours.
            var layer = (Layer) MemberwiseClone();
            layer.PropertyChanged = null;
            layer.TransparencyColour = new ColourWrapper {Colour = TransparencyColour.Colour};
            layer.BorderColour = new ColourWrapper {Colour = BorderColour.Colour};
            layer.CrossColour = new ColourWrapper {Colour = CrossColour.Colour};
            layer.TextColour = new ColourWrapper {Colour = TextColour.Colour};
            layer.TextBorderColour = new ColourWrapper {Colour = TextBorderColour.Colour};
            return layer;
        }

        #region Protected Functions

        /// <summary>
        ///     Raises the 'PropertyChanged' event to mark the object state as 'dirty'.
        /// </summary>
        /// <param name="propertyName"></param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The handler is copied to a local so the null check and the call see the same
            // subscribers.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Border

        /// <summary>
        ///     Border colour
        /// </summary>
        public ColourWrapper BorderColour
        {
            get { return _borderColour; }
            set
            {
                // Same reference comparison and forwarding as TransparencyColour: edits inside the
                // wrapper surface as a BorderColour change.
                if (value.Equals(_borderColour)) return;
                _borderColour = value;
                BorderColour.PropertyChanged += (sender, args) => OnPropertyChanged("BorderColour");

                OnPropertyChanged("BorderColour");
            }
        }

        /// <summary>
        ///     Border Width
        /// </summary>
        public int BorderWidthPercent
        {
            get { return _borderWidthPercent; }
            set
            {
                // Stored without a range check, like BorderIndentPercent and CrossThicknessPercent
                // below.
                if (value == _borderWidthPercent) return;
                _borderWidthPercent = value;
                OnPropertyChanged("BorderWidthPercent");
            }
        }

        /// <summary>
        ///     Border Indent
        /// </summary>
        public int BorderIndentPercent
        {
            get { return _borderIndentPercent; }
            set
            {
                if (value == _borderIndentPercent) return;
                _borderIndentPercent = value;
                OnPropertyChanged("BorderIndentPercent");
            }
        }

        /// <summary>
        ///     Cross colour
        /// </summary>
        public ColourWrapper CrossColour
        {
            get { return _crossColour; }
            set
            {
                // Same pattern as BorderColour: edits inside the wrapper are reported as a
                // CrossColour change.
                if (value.Equals(_crossColour)) return;
                _crossColour = value;
                CrossColour.PropertyChanged += (sender, args) => OnPropertyChanged("CrossColour");
                OnPropertyChanged("CrossColour");
            }
        }

        /// <summary>
        ///     Corss Thickness
        /// </summary>
        public int CrossThicknessPercent
        {
            get { return _crossThicknessPercent; }
            set
            {
                if (value == _crossThicknessPercent) return;
                _crossThicknessPercent = value;
                OnPropertyChanged("CrossThicknessPercent");
            }
        }

        #endregion

        #region Text

        /// <summary>
        ///     Text Font Name
        /// </summary>
        public string TextFont
        {
            get { return _textFont; }
            set
            {
                // Ordinal string comparison, so "Arial" and "arial" count as different values and
                // switching between them raises a change.
                if (value == _textFont) return;
                _textFont = value;
                OnPropertyChanged("TextFont");
            }
        }

        /// <summary>
        ///     Text Colour
        /// </summary>
        public ColourWrapper TextColour
        {
            get { return _textColour; }
            set
            {
                // Wrapper edits are forwarded as a TextColour change, the same way as for the
                // other colour properties.
                if (value.Equals(_textColour)) return;
                _textColour = value;
                TextColour.PropertyChanged += (sender, args) => OnPropertyChanged("TextColour");
                OnPropertyChanged("TextColour");
            }
        }

        /// <summary>
        ///     Apply text smoothing
        /// </summary>
        public bool TextSmooth
        {
            get { return _textSmooth; }
            set
            {
                if (value == _textSmooth) return;
                _textSmooth = value;
                OnPropertyChanged("TextSmooth");
            }
        }

        /// <summary>
        ///     Text is justified left (automatic when multiple lines selected)
        /// </summary>
        public bool TextJustifyLeft
        {
            get { return _textJustifyLeft; }
            set
            {
                if (value == _textJustifyLeft) return;
                // Clears the other two alignments before storing this one, and that order matters.
                // While this field still holds its old value, calls back into this property from
                // the nested setters return early. For example, setting Left while Centre is on
                // runs Centre's setter, whose TextJustifyLeft = false finds _textJustifyLeft
                // already false and stops. Setting any alignment to false also clears the other
                // two, leaving none set.
                TextJustifyCentre = false;
                TextJustifyRight = false;
                _textJustifyLeft = value;
                OnPropertyChanged("TextJustifyLeft");
            }
        }

        /// <summary>
        ///     Text is justified centre (automatic when multiple lines selected)
        /// </summary>
        public bool TextJustifyCentre
        {
            get { return _textJustifyCentre; }
            set
            {
                if (value == _textJustifyCentre) return;
                // Same mutual exclusion and ordering as TextJustifyLeft: the other two are cleared
                // first, then this field is stored.
                TextJustifyLeft = false;
                TextJustifyRight = false;
                _textJustifyCentre = value;
                OnPropertyChanged("TextJustifyCentre");
            }
        }

        /// <summary>
        ///     Text is justified right (automatic when multiple lines selected)
        /// </summary>
        public bool TextJustifyRight
        {
            get { return _textJustifyRight; }
            set
            {
                if (value == _textJustifyRight) return;
                // Same mutual exclusion and ordering as TextJustifyLeft.
                TextJustifyCentre = false;
                TextJustifyLeft = false;
                _textJustifyRight = value;
                OnPropertyChanged("TextJustifyRight");
            }
        }

        /// <summary>
        ///     Bold Text
        /// </summary>
        public bool TextBold
        {
            get { return _textBold; }
            set
            {
                if (value == _textBold) return;
                _textBold = value;
                OnPropertyChanged("TextBold");
            }
        }

        /// <summary>
        ///     Italic Text
        /// </summary>
        public bool TextItalic
        {
            get { return _textItalic; }
            set
            {
                if (value == _textItalic) return;
                _textItalic = value;
                OnPropertyChanged("TextItalic");
            }
        }

        /// <summary>
        ///     Underline Text
        /// </summary>
        public bool TextUnderline
        {
            get { return _textUnderline; }
            set
            {
                if (value == _textUnderline) return;
                _textUnderline = value;
                OnPropertyChanged("TextUnderline");
            }
        }

        /// <summary>
        /// Text Style
        /// </summary>
        public TextStyle TextStyle
        {
            get { return _textStyle; }
            set
            {
                if (value == _textStyle) return;
                _textStyle = value;
                OnPropertyChanged("TextStyle");
            }
        }

        /// <summary>
        ///     Border around letters colour
        /// </summary>
        public ColourWrapper TextBorderColour
        {
            get { return _textBorderColour; }
            set
            {
                // Wrapper edits are forwarded as a TextBorderColour change.
                if (value.Equals(_textBorderColour)) return;
                _textBorderColour = value;
                TextBorderColour.PropertyChanged += (sender, args) => OnPropertyChanged("TextBorderColour");
                OnPropertyChanged("TextBorderColour");
            }
        }

        /// <summary>
        ///     Border around letters width
        /// </summary>
        public int TextBorderWidth
        {
            get { return _textBorderWidth; }
            set
            {
                // The width is stored as given, with no range check.
                if (value == _textBorderWidth) return;
                _textBorderWidth = value;
                OnPropertyChanged("TextBorderWidth");
            }
        }

        /// <summary>
        ///     Text watermark content. Uses ShortCodes for substitution.
        /// </summary>
        public string TextWatermarkText
        {
            get { return _textWatermarkText; }
            set
            {
                if (value == _textWatermarkText) return;
                // Line breaks are normalised. "\r\n" is first folded to "\n" so it is not doubled,
                // then every "\n" becomes Environment.NewLine, so "A\r\nB" and "A\nB" both store
                // A, NewLine, B. The early-return check compares the raw input, so text that
                // differs only in line endings still raises a change.
                _textWatermarkText = value.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
                OnPropertyChanged("TextWatermarkText");
            }
        }


        /// <summary>
        ///     Text size units - route direct to font back-end point.
        /// </summary>
        public bool TextSizePercentageOfImage
        {
            get { return _textSizePercentageOfImage; }
            set
            {
                if (value == _textSizePercentageOfImage) return;
                _textSizePercentageOfImage = value;
                OnPropertyChanged("TextSizePercentageOfImage");
            }
        }

        /// <summary>
        ///     Text size in units
        /// </summary>
        public float TextSizeUnits
        {
            get { return _textSizeUnits; }
            set
            {
                // Exact float comparison: any difference, however small, raises a change.
                if (value == _textSizeUnits) return;
                _textSizeUnits = value;
                OnPropertyChanged("TextSizeUnits");
            }
        }

        /// <summary>
        ///     Text rotation angle
        /// </summary>
        public int TextAngle
        {
            get { return _textAngle; }
            set
            {
                // The angle is stored without normalisation, so 370 is kept as 370 rather than 10.
                if (value == _textAngle) return;
                _textAngle = value;
                OnPropertyChanged("TextAngle");
            }
        }

        /// <summary>
        /// Starting point for text counter.
        /// </summary>
        public int? TextCounterStart
        {
            get { return _textCounterStart; }
            set
            {
                // Nullable comparison: null equals null, but null and 0 differ, so clearing a
                // start value of 0 raises a change.
                if (value == _textCounterStart) return;
                _textCounterStart = value;
                OnPropertyChanged("TextCounterStart");
            }
        }

        /// <summary>
        /// Counter Increment (-99 -> 99)
        /// </summary>
        public int TextCounterIncrement
        {
            get { return _textCounterIncrement; }
            set
            {
                // The -99 to 99 range in the summary is not enforced here. Any int is accepted.
                if (value == _textCounterIncrement) return;
                _textCounterIncrement = value;
                OnPropertyChanged("TextCounterIncrement");
            }
        }

        /// <summary>
        /// If there are leading zeros in the number, controls whether the number remains zero padded.
        /// </summary>
        public bool TextCounterPreserve
        {
            get { return _textCounterPreserve; }
            set { 
                if (value == _textCounterPreserve) return;
                _textCounterPreserve = value;
                OnPropertyChanged("TextCounterPreserve");
            }
        }

        #endregion

        #region Image

        /// <summary>
        ///     Path to selected external image file.
        /// </summary>
        public string ImageSource
        {
            get { return _imageSource; }
            set
            {
                // Only the path string is stored. The file is not checked or opened here.
                if (value == _imageSource) return;
                _imageSource = value;
                OnPropertyChanged("ImageSource");
            }
        }

        /// <summary>
        ///     Convert the input image to greyscale (black and white) before adding to the output image.
        /// </summary>
        public bool ImageConvertToGreyscale
        {
            get { return _imageConvertToGreyscale; }
            set
            {
                if (value == _imageConvertToGreyscale) return;
                _imageConvertToGreyscale = value;
                OnPropertyChanged("ImageConvertToGreyscale");
            }
        }

        /// <summary>
        ///     Emboss input image
        /// </summary>
        public bool ImageEmboss
        {
            get { return _imageEmboss; }
            set
            {
                if (value == _imageEmboss) return;
                _imageEmboss = value;
                OnPropertyChanged("ImageEmboss");
            }
        }

        /// <summary>
        ///     Emboss Depth
        /// </summary>
        public int ImageEmbossDepth
        {
            get { return _imageEmbossDepth; }
            set
            {
                // The depth is stored whether or not ImageEmboss is on.
                if (value == _imageEmbossDepth) return;
                _imageEmbossDepth = value;
                OnPropertyChanged("ImageEmbossDepth");
            }
        }

        /// <summary>
        ///     Scale input image for adding diagonal watermark
        /// </summary>
        public int ImageSizePercent
        {
            get { return _imageSizePercent; }
            set
            {
                if (value == _imageSizePercent) return;
                _imageSizePercent = value;
                OnPropertyChanged("ImageSizePercent");
            }
        }

        #endregion

        #region Barcode

        /// <summary>
        /// Barcode size as a percentage of the smallest dimension of the barcode.
        /// </summary>
        public int BarcodeSizePercent
        {
            get { return _barcodeSizePercent; }
            set
            {
                // Stored as given, with no range check.
                if (value == _barcodeSizePercent) return;
                _barcodeSizePercent = value;
                OnPropertyChanged("BarcodeSizePercent");
            }
        }




        /// <summary>
        /// Content of barcode. Populated with shortcodes where applicable.
        /// </summary>
        public string BarcodeContent
        {
            get { return _barcodeContent; }
            set
            {
                // WApp.ApplyTemplate copies the last non-empty value of this property into
                // template layers whose own barcode content is non-empty.
                if(value == _barcodeContent) return;
                _barcodeContent = value;
                OnPropertyChanged("BarcodeContent");
            }
        }

        #endregion
    }
}
