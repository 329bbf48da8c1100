/*
 * A one-way binding converter that wraps a bound ImageSource in a new Image element, configured
 * from this converter's layout properties.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Controls;

namespace Common.Windows
{
    public class ImageConverter : IValueConverter
    {
        public Stretch Stretch { get; set; }
        public StretchDirection StretchDirection { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public bool SnapsToDevicePixels { get; set; }

        public ImageConverter()
        {
            Stretch = Stretch.Uniform;
            StretchDirection = StretchDirection.Both;
            // NaN leaves the Image's size unset, so layout sizes it from its source and its
            // container.
            Width = double.NaN;
            Height = double.NaN;
            SnapsToDevicePixels = true;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A new Image is built on each call because a WPF element can have only one parent. A
            // value that is not an ImageSource gives an Image with no Source.
            return new Image
            {
                Stretch = this.Stretch,
                StretchDirection = this.StretchDirection,
                Width = this.Width,
                Height = this.Height,
                SnapsToDevicePixels = this.SnapsToDevicePixels,
                Source = value as ImageSource
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
