/*
 * Image control that shows BaseSource in colour while enabled and a greyscale copy while disabled.
 * Changing BaseSource rebuilds the cached grey bitmap and mask, while changing IsEnabled only
 * swaps which one is shown. Source and OpacityMask are set by the control, so values assigned
 * directly are replaced on the next change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Reflection;

namespace Common.Windows
{
    [Obfuscation(Exclude = true)]
    public class GreyImage : System.Windows.Controls.Image
    {
        private const string CategoryName = "GreyImage";

        static GreyImage()
        {
            // Overrides IsEnabled's metadata for this type only, keeping the default true, so each
            // enable change calls SetSource.
            UIElement.IsEnabledProperty.OverrideMetadata(typeof(GreyImage), new FrameworkPropertyMetadata(true, IsEnabledPropertyChanged));
        }

        private static void IsEnabledPropertyChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            ((GreyImage)d).SetSource();
        }
        public static readonly DependencyProperty BaseSourceProperty = DependencyProperty.Register("BaseSource", typeof(BitmapSource), typeof(GreyImage),
            new FrameworkPropertyMetadata((BitmapSource)null, BaseSourcePropertyChanged));

        private ImageSource m_GreyImageSource;
        private Brush m_MaskBrush;

        [Category(CategoryName)]
        public BitmapSource BaseSource
        {
            get{return (BitmapSource)GetValue(BaseSourceProperty);}
            set{SetValue(BaseSourceProperty, value);}
        }

        private static void BaseSourcePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((GreyImage)d).UpdateImage();
        }

        private void UpdateImage()
        {
            if (BaseSource != null)
            {
                // Gray32Float carries no alpha, so an ImageBrush of the original serves as
                // OpacityMask to restore its transparent areas.
                m_GreyImageSource = new FormatConvertedBitmap(BaseSource, System.Windows.Media.PixelFormats.Gray32Float, null, 0);
                m_MaskBrush = new ImageBrush(BaseSource);
            }
            else
            {
                m_GreyImageSource = null;
                m_MaskBrush = null;
            }
            SetSource();
        }

        private void SetSource()
        {
            if (BaseSource != null)
            {
                if (IsEnabled)
                {
                    this.Source = BaseSource;
                    OpacityMask = null;
                }
                else
                {
                    Source = m_GreyImageSource;
                    OpacityMask = m_MaskBrush;
                }
            }
            else
            {
                this.Source = null;
                this.OpacityMask = null;
            }
        }
    }
}
