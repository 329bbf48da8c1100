/*
 * Shows a grey copy of BaseSource while the control is disabled and the original while it is
 * enabled. Changing BaseSource rebuilds the grey image and the mask brush in UpdateImage, while
 * changing IsEnabled only reselects between them in SetSource. Source and OpacityMask are
 * therefore set from BaseSource rather than assigned directly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Reflection;

namespace Common.Windows
{
    /// <summary>
    /// 画像をグレースケールで表示出来るImageコントロール
    /// </summary>
	[Obfuscation(Exclude = true)]
    public class GreyImage : Image
    {
		private const string CategoryName = "GreyImage";

        static GreyImage()
        {
            BaseSourceProperty = DependencyProperty.Register(
                "BaseSource",
                typeof(BitmapSource),
                typeof(GreyImage),
                new FrameworkPropertyMetadata(null, new PropertyChangedCallback(BaseSourcePropertyChanged)));
            // Overriding IsEnabled metadata for this type adds a change callback, so the displayed
            // image follows the enabled state.
            UIElement.IsEnabledProperty.OverrideMetadata(typeof(GreyImage),
                new FrameworkPropertyMetadata(true, new PropertyChangedCallback(IsEnabledPropertyChanged)));
        }
		private static void IsEnabledPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((GreyImage)d).SetSource();
		}

		/// <summary>
		/// Source画像
		/// </summary>
		[Category(CategoryName)]
		public BitmapSource BaseSource
		{
			get { return (BitmapSource)GetValue(BaseSourceProperty); }
			set { SetValue(BaseSourceProperty, value); }
		}

		public static readonly DependencyProperty BaseSourceProperty;

		private static void BaseSourcePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((GreyImage)d).UpdateImage();
		}

		/// <summary>
		/// SourceのGrey画像
		/// </summary>
		private ImageSource m_GreyImageSource;

		/// <summary>
		/// SourceのGrey画像を非活性マスク抜きプロパティに使用するブラシ
		/// </summary>
		private Brush m_MaskBrush;

		/// <summary>
		/// 画像の更新
		/// </summary>
		private void UpdateImage()
		{
			// Gray32Float has no alpha channel, so the grey copy loses transparency; an ImageBrush
			// of the original is kept as an opacity mask to restore it.
			if (BaseSource != null)
			{
				//画像からGrey画像のImageSource作る
				m_GreyImageSource = new FormatConvertedBitmap(BaseSource, PixelFormats.Gray32Float, null, 0.0);

				//画像から非活性マスク抜きプロパティ用のブラシ作る
				m_MaskBrush = new ImageBrush(BaseSource);
			}
			else
			{
				//nullはnull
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
					//活性
					Source = BaseSource;
					OpacityMask = null;
				}
				else
				{
					//非活性
					Source = m_GreyImageSource;
					// The mask brings back the original's transparent areas around the grey
					// pixels.
					OpacityMask = m_MaskBrush;
				}
			}
			else
			{
				Source = null;
				OpacityMask = null;
			}
		}
    }
}
