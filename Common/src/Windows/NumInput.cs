/*
 * A numeric spin box built on RangeBase. NumInput holds Value, the range, the step sizes and
 * display options, and its code-built template is a single NumInputVisual holding a text box and
 * up/down repeat buttons. The text box's text is bound two-way to NumInput.Value through
 * DoubleToStringConverter, which formats by IsInteger and Format and parses back only values
 * inside Minimum..Maximum. Keys, the mouse wheel and the buttons set Value directly and the
 * binding rewrites the text, while typed characters are filtered to digits, '-' and, in
 * non-integer mode, '.', and pasted text to digits and '.'. NumInputVisual reaches its NumInput
 * through TemplatedParent, so it acts only when used as that template.
 */
using System;
using System.Text;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;

namespace Common.Windows
{
#pragma warning disable 1591

	/// <summary>
	/// Its own ShowButton is fed one-way from the NumInput's ShowButton and only toggles the
	/// visibility of the button column.
	/// </summary>
	[DesignTimeVisible(false)]
	public class NumInputVisual : Grid
	{
		public static readonly DependencyProperty ShowButtonProperty = DependencyProperty.Register
		(
			"ShowButton",
			typeof(bool),
			typeof(NumInputVisual),
			new FrameworkPropertyMetadata(true, ShowButtonPropertyChanged)
		);

		TextBox m_TextBox;
		RepeatButton m_UpButton;
		RepeatButton m_DownButton;
		Grid m_ButtonContainer;

		public NumInputVisual()
		{
			// The text box fills the first column, and the button stack takes its natural width in
			// the second.
			ColumnDefinitions.Add(new ColumnDefinition());
			ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(0, GridUnitType.Auto) });
			Binding bind;
			// Finds the nearest NumInput ancestor, which is the templated control hosting this
			// visual, as the source for the bindings below.
			RelativeSource numinputRel = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(NumInput), 1);

			m_TextBox = new TextBox()
			{
				ContextMenu = null
			};
			// The focus handlers add and remove the paste interception and refresh the text, and
			// the preview handlers filter input before the text box acts on it.
			m_TextBox.GotFocus += TextBox_GotFocus;
			m_TextBox.LostFocus += TextBox_LostFocus;
			m_TextBox.PreviewTextInput += TextBox_PreviewTextInput;
			m_TextBox.PreviewKeyDown += TextBox_PreviewKeyDown;
			m_TextBox.PreviewMouseWheel += TextBox_MouseWheel;
			Children.Add(m_TextBox);
			// With the input method off, text arrives as plain characters that PreviewTextInput
			// can check one at a time.
			InputMethod.SetIsInputMethodEnabled(m_TextBox, false);

			// UpdateSourceTrigger.PropertyChanged sends every edit through ConvertBack to Value,
			// and ExceptionValidationRule turns exceptions raised during that update into
			// validation errors instead of letting them escape.
			bind = new Binding()
			{
				Path = new PropertyPath(NumInput.ValueProperty),
				Converter = new DoubleToStringConverter(this),
				Mode = BindingMode.TwoWay,
				RelativeSource = numinputRel,
				UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
			};
			bind.ValidationRules.Add(new ExceptionValidationRule());
			BindingOperations.SetBinding(m_TextBox, TextBox.TextProperty, bind);

			bind = new Binding()
			{
				Path = new PropertyPath(NumInput.TextBoxMarginProperty),
				RelativeSource = numinputRel,
				Mode = BindingMode.OneWay
			};
			BindingOperations.SetBinding(m_TextBox, TextBox.MarginProperty, bind);
			bind = new Binding()
			{
				Path = new PropertyPath(NumInput.ForegroundProperty),
				Mode = BindingMode.OneWay,
				RelativeSource = numinputRel
			};
			BindingOperations.SetBinding(m_TextBox, TextBox.ForegroundProperty, bind);
			bind = new Binding()
			{
				Path = new PropertyPath(NumInput.BackgroundProperty),
				Mode = BindingMode.OneWay,
				RelativeSource = numinputRel
			};
			BindingOperations.SetBinding(m_TextBox, TextBox.BackgroundProperty, bind);

			m_ButtonContainer = new Grid();
			Grid.SetColumn(m_ButtonContainer, 1);
			m_ButtonContainer.RowDefinitions.Add(new RowDefinition());
			m_ButtonContainer.RowDefinitions.Add(new RowDefinition());
			Children.Add(m_ButtonContainer);

			// Not focusable, so clicking keeps keyboard focus in the text box. A RepeatButton
			// keeps firing Click while held, so holding it steps repeatedly.
			m_UpButton = new RepeatButton
			{
				Focusable = false
			};
			m_UpButton.Click += ClickUp;
			m_UpButton.Content = new UpArrow();
			// Width follows the up button's own rendered height, making it square. The down button
			// binds to the same height, so both buttons match.
			bind = new Binding()
			{
				Source = m_UpButton,
				Path = new PropertyPath(ActualHeightProperty),
				Mode = BindingMode.OneWay
			};
			BindingOperations.SetBinding(m_UpButton, WidthProperty, bind);
			m_ButtonContainer.Children.Add(m_UpButton);

			m_DownButton = new RepeatButton
			{
				Focusable = false
			};
			m_DownButton.Click += ClickDown;
			m_DownButton.Content = new DownArrow();
			Grid.SetRow(m_DownButton, 1);
			m_ButtonContainer.Children.Add(m_DownButton);
			bind = new Binding()
			{
				Source = m_UpButton,
				Path = new PropertyPath(ActualHeightProperty),
				Mode = BindingMode.OneWay
			};
			BindingOperations.SetBinding(m_DownButton, WidthProperty, bind);

			bind = new Binding()
			{
				Path = new PropertyPath(NumInput.ShowButtonProperty),
				Mode = BindingMode.OneWay,
				RelativeSource = numinputRel
			};
			BindingOperations.SetBinding(this, NumInputVisual.ShowButtonProperty, bind);
		}

		public bool ShowButton
		{
			get { return (bool)GetValue(ShowButtonProperty); }
			set { SetValue(ShowButtonProperty, value); }
		}
		/// <summary>
		/// Collapsed rather than hidden, so the Auto column shrinks to zero and gives its width
		/// back to the text box.
		/// </summary>
		static void ShowButtonPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if ((bool)e.NewValue)
			{
				((NumInputVisual)d).m_ButtonContainer.Visibility = Visibility.Visible;
			}
			else
			{
				((NumInputVisual)d).m_ButtonContainer.Visibility = Visibility.Collapsed;
			}
		}

		/// <summary>
		/// Setting Value lets RangeBase coerce it into Minimum..Maximum, and the binding then
		/// rewrites the text. The caret is moved to the end afterwards.
		/// </summary>
		void SetNewValue(NumInput numinput, double value)
		{
			numinput.Value = value;
			m_TextBox.Select(m_TextBox.Text.Length, 0);
		}
		/// <summary>
		/// Regenerates the text from the current Value and discards any edited text that was
		/// rejected or unformatted; e.g. with no Format and Value 7, typed "007" is shown again as
		/// "7".
		/// </summary>
		void UpdateTarget()
		{
			BindingExpression exp = BindingOperations.GetBindingExpression(m_TextBox, TextBox.TextProperty);
			if (exp != null)
			{
				exp.UpdateTarget();
			}
			m_TextBox.Select(m_TextBox.Text.Length, 0);
		}

		void ClickUp(object sender, RoutedEventArgs e)
		{
			// TemplatedParent is null when this visual is not inside a NumInput template, and in
			// that case the click does nothing.
			NumInput numinput = (NumInput)TemplatedParent;
			if (numinput == null) return;

			SetNewValue(numinput, numinput.Value + numinput.SmallChange);
		}

		void ClickDown(object sender, RoutedEventArgs e)
		{
			NumInput numinput = (NumInput)TemplatedParent;
			if (numinput == null) return;

			SetNewValue(numinput, numinput.Value - numinput.SmallChange);
		}

		/// <summary>
		/// Only Paste is intercepted, and other commands run normally. The clipboard text replaces
		/// the selection after filtering and never passes through PreviewTextInput, so a '-' in
		/// pasted text is dropped.
		/// </summary>
		void TextBox_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			NumInput numinput = (NumInput)TemplatedParent;
			if (numinput == null) return;

			if (e.Command == ApplicationCommands.Paste)
			{
				e.Handled = true;

				string text = Clipboard.GetText(TextDataFormat.UnicodeText);
				if (text == null) return;

				int s = m_TextBox.SelectionStart;
				int l = m_TextBox.SelectionLength;
				string left, right;
				if (l > 0)
				{
					left = m_TextBox.Text.Substring(0, s);
					right = m_TextBox.Text.Substring(s + l);
				}
				else if (l < 0)
				{
					left = m_TextBox.Text.Substring(0, s + l);
					right = m_TextBox.Text.Substring(s);
				}
				else
				{
					left = m_TextBox.Text.Substring(0, s);
					right = m_TextBox.Text.Substring(s);

				}

				StringBuilder newtext = new StringBuilder();
				newtext.Append(left);

				// In integer mode only digits survive. For example, with text "1234", "23"
				// selected and "a5.6" pasted, left is "1", the filtered text is "56" and right is
				// "4", giving "1564" with the caret after "6".
				if (numinput.IsInteger)
				{
					for (int i = 0; i < text.Length; i++)
					{
						if (text[i] >= '0' && text[i] <= '9')
						{
							newtext.Append(text[i]);
						}
					}
				}
				else
				{
					// At most one '.' may end up in the result, counting any that already sits
					// outside the selection.
					bool has_point = (left.IndexOf('.') >= 0) || (right.IndexOf('.') >= 0);
					for (int i = 0; i < text.Length; i++)
					{
						if (text[i] >= '0' && text[i] <= '9')
						{
							newtext.Append(text[i]);
						}
						else if (text[i] == '.' && !has_point)
						{
							has_point = true;
							newtext.Append('.');
						}
					}
				}

				// Nothing usable was pasted, so the text and the selection stay as they were.
				if (newtext.Length == left.Length)
				{
					return;
				}

				s = newtext.Length;
				newtext.Append(right);

				// Setting Text starts the binding's source update, so the pasted value goes
				// straight to the converter.
				m_TextBox.Text = newtext.ToString();
				m_TextBox.Select(s, 0);
			}
		}

		void TextBox_GotFocus(object sender, RoutedEventArgs e)
		{
			m_TextBox.Select(m_TextBox.Text.Length, 0);
			// The handler is registered only while the text box has focus and is removed again in
			// LostFocus, so it is added once for each focus gain.
			CommandManager.AddPreviewExecutedHandler(this, TextBox_PreviewExecuted);
		}

		void TextBox_LostFocus(object sender, RoutedEventArgs e)
		{
			CommandManager.RemovePreviewExecutedHandler(this, TextBox_PreviewExecuted);
			UpdateTarget();
		}

		void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			NumInput numinput = (NumInput)TemplatedParent;
			if (numinput == null) return;

			string s = e.Text;
			if (s.Length == 1)
			{
				// Only a single digit, a '-', or a '.' in non-integer mode passes. Everything
				// else, including multi-character text, is marked handled so the text box never
				// inserts it. A '-' is accepted at any position, and the converter decides whether
				// the result parses.
				if (s[0] >= '0' && s[0] <= '9' ||
					s[0] == '-' ||
					s[0] == '.' && !numinput.IsInteger)
				{
					base.OnPreviewTextInput(e);
					return;
				}
			}

			e.Handled = true;
		}

		void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			NumInput numinput = (NumInput)TemplatedParent;
			if (numinput == null) return;

			switch (e.Key)
			{
				// PageUp steps by LargeChange and Shift+PageUp jumps to Maximum. Any other
				// modifiers leave the key to normal handling.
				case Key.Prior: // PageUp
					switch (e.KeyboardDevice.Modifiers)
					{
						case ModifierKeys.None:
							SetNewValue(numinput, numinput.Value + numinput.LargeChange);
							e.Handled = true;
							break;

						case ModifierKeys.Shift:
							SetNewValue(numinput, numinput.Maximum);
							e.Handled = true;
							break;

						default:
							base.OnKeyDown(e);
							break;
					}
					break;

				// PageDown steps down by LargeChange and Shift+PageDown jumps to Minimum.
				case Key.Next: // PageDown
					switch (e.KeyboardDevice.Modifiers)
					{
						case ModifierKeys.None:
							SetNewValue(numinput, numinput.Value - numinput.LargeChange);
							e.Handled = true;
							break;

						case ModifierKeys.Shift:
							SetNewValue(numinput, numinput.Minimum);
							e.Handled = true;
							break;

						default:
							base.OnKeyDown(e);
							break;
					}
					break;

				// P and M step up and down like the arrow keys, but only when no modifier is held.
				case Key.Up:
				case Key.P:
					if (e.KeyboardDevice.Modifiers == ModifierKeys.None)
					{
						SetNewValue(numinput, numinput.Value + numinput.SmallChange);
						e.Handled = true;
					}
					else
					{
						base.OnKeyDown(e);
					}
					break;

				case Key.Down:
				case Key.M:
					if (e.KeyboardDevice.Modifiers == ModifierKeys.None)
					{
						SetNewValue(numinput, numinput.Value - numinput.SmallChange);
						e.Handled = true;
					}
					else
					{
						base.OnKeyDown(e);
					}
					break;

				// Enter commits by refreshing the text from Value, as losing focus does.
				case Key.Return:
					UpdateTarget();
					e.Handled = true;
					break;

				default:
					base.OnKeyDown(e);
					break;
			}
		}
		void TextBox_MouseWheel(object sender, MouseWheelEventArgs e)
		{
			NumInput numinput = (NumInput)TemplatedParent;
			if (numinput == null) return;

			// Each wheel event steps once, whatever the size of Delta. Holding Shift uses
			// LargeChange, and a Delta of 0 does nothing and leaves the event unhandled.
			if (e.Delta > 0)
			{
				if (Keyboard.Modifiers == ModifierKeys.Shift)
				{
					SetNewValue(numinput, numinput.Value + numinput.LargeChange);
				}
				else
				{
					SetNewValue(numinput, numinput.Value + numinput.SmallChange);
				}
				e.Handled = true;
			}
			else if (e.Delta < 0)
			{
				if (Keyboard.Modifiers == ModifierKeys.Shift)
				{
					SetNewValue(numinput, numinput.Value - numinput.LargeChange);
				}
				else
				{
					SetNewValue(numinput, numinput.Value - numinput.SmallChange);
				}
				e.Handled = true;
			}
		}

		class BaseArrow : System.Windows.Controls.Control
		{
			/// <summary>
			/// Measures as a square of the smaller constraint side, so the arrow fits within its
			/// button.
			/// </summary>
			protected override Size MeasureOverride(Size constraint)
			{
				if (constraint.Width > constraint.Height)
				{
					return new Size(constraint.Height, constraint.Height);
				}
				else
				{
					return new Size(constraint.Width, constraint.Width);
				}
			}

			protected override Size ArrangeOverride(Size arrangeBounds)
			{
				return arrangeBounds;
			}
		}

		class UpArrow : BaseArrow
		{
			/// <summary>
			/// Draws a filled triangle with its apex at the top centre and its base along the
			/// bottom. For example, a 10x10 area gives cx 5 and cy 5, with points (5,0), (10,10)
			/// and (0,10). Flooring keeps the points on whole units.
			/// </summary>
			protected override void OnRender(DrawingContext drawingContext)
			{
				double height = RenderSize.Height;
				if (height < 0) height = 0;
				double cx = RenderSize.Width;
				if (cx < 0) cx = 0;
				cx = Math.Floor(cx / 2);
				double cy = Math.Floor(height / 2);
				PathFigure pathFigure = new PathFigure()
				{
					StartPoint = new Point(cx, 0)
				};
				PathSegmentCollection psc = new PathSegmentCollection();
				psc.Add(new LineSegment(new Point(cx + cy, height), true));
				psc.Add(new LineSegment(new Point(cx - cy, height), true));
				pathFigure.Segments = psc;
				PathGeometry geo = new PathGeometry();
				geo.Figures.Add(pathFigure);
				drawingContext.DrawGeometry(this.Foreground, null, geo);
			}
		}

		class DownArrow : BaseArrow
		{
			/// <summary>
			/// The same triangle mirrored, with the apex at the bottom centre.
			/// </summary>
			protected override void OnRender(DrawingContext drawingContext)
			{
				double height = RenderSize.Height;
				if (height < 0) height = 0;
				double cx = RenderSize.Width;
				if (cx < 0) cx = 0;
				cx = Math.Floor(cx / 2);
				double cy = Math.Floor(height / 2);
				PathFigure pathFigure = new PathFigure()
				{
					StartPoint = new Point(cx, height)
				};
				PathSegmentCollection psc = new PathSegmentCollection();
				psc.Add(new LineSegment(new Point(cx + cy, 0), true));
				psc.Add(new LineSegment(new Point(cx - cy, 0), true));
				pathFigure.Segments = psc;
				PathGeometry geo = new PathGeometry();
				geo.Figures.Add(pathFigure);
				drawingContext.DrawGeometry(this.Foreground, null, geo);
			}

		}
	}

	public class DoubleToStringConverter : DependencyObject, IValueConverter
	{
		/// <summary>
		/// The visual whose TemplatedParent supplies IsInteger, Format, Minimum and Maximum, which
		/// are read again on each conversion.
		/// </summary>
		NumInputVisual m_Source;

		public DoubleToStringConverter(NumInputVisual source)
		{
			m_Source = source;
		}

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			NumInput numinput = (NumInput)m_Source.TemplatedParent;

			// Integer mode truncates toward zero by casting to long, so 2.9 shows as "2". Integers
			// are formatted with the current culture, while doubles always use the invariant
			// culture so that '.' is the decimal separator.
			if (numinput.IsInteger)
			{
				if (numinput.Format != "")
				{
					return ((long)(double)value).ToString(numinput.Format);
				}
				else
				{
					return ((long)(double)value).ToString();
				}
			}
			else
			{
				if (numinput.Format != "")
				{
					return ((double)value).ToString(numinput.Format, CultureInfo.InvariantCulture);
				}
				else
				{
					return ((double)value).ToString(CultureInfo.InvariantCulture);
				}
			}

		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			NumInput numinput = (NumInput)m_Source.TemplatedParent;

			if (numinput.IsInteger)
			{
				long l;
				if (long.TryParse((string)value, out l))
				{
					if (numinput.Format != "")
					{
						// With a Format, the parsed integer is sent through that format and parsed
						// again.
						l = long.Parse(l.ToString(numinput.Format));
					}

					// Values outside Minimum..Maximum are rejected here rather than clamped.
					if (numinput.Minimum <= l && l <= numinput.Maximum)
					{
						return l;
					}
				}
			}
			else
			{
				double d;
				// The filters allow only '.' as the decimal point, so the text is read and written in
				// the invariant culture whatever the system's culture is.
				if (double.TryParse((string)value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out d))
				{
					// The number is sent through Format and parsed again, so it takes the format's
					// rounding; e.g. with Format "F1", typed 2.37 becomes 2.4.
					if (numinput.Format != "")
					{
						d = double.Parse(d.ToString(numinput.Format, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
					}

					if (numinput.Minimum <= d && d <= numinput.Maximum)
					{
						return d;
					}
				}

			}

			// Null is returned for text that failed to parse or that lies outside the range.
			return null;
		}
	}

	/// <summary>
	/// Value, Minimum, Maximum, SmallChange and LargeChange come from RangeBase, which keeps Value
	/// within the range. This class adds the display options and the code-built template.
	/// </summary>
	[System.Reflection.Obfuscation(Exclude = true)]
	public class NumInput : RangeBase
	{
		private const string CategoryName = "NumInput";

		public static readonly DependencyProperty FormatProperty = DependencyProperty.Register
		(
			"Format",
			typeof(string),
			typeof(NumInput),
			new FrameworkPropertyMetadata("")
		);
		public static readonly DependencyProperty IsIntegerProperty = DependencyProperty.Register
		(
			"IsInteger",
			typeof(bool),
			typeof(NumInput),
			new FrameworkPropertyMetadata(true, IsIntegerPropertyChanged)
		);
		public static readonly DependencyProperty TextBoxMarginProperty = DependencyProperty.Register
		(
			"TextBoxMargin",
			typeof(Thickness),
			typeof(NumInput),
			new FrameworkPropertyMetadata(new Thickness(0, 3, 2, 3))
		);
		public static readonly DependencyProperty ShowButtonProperty = DependencyProperty.Register
		(
			"ShowButton",
			typeof(bool),
			typeof(NumInput),
			new FrameworkPropertyMetadata(true)
		);

		/// <summary>
		/// Built once in the static constructor and shared by every instance. Its whole visual tree
		/// is one NumInputVisual.
		/// </summary>
		static readonly ControlTemplate DefaultTemplate;

		static NumInput()
		{
			DefaultTemplate = new ControlTemplate();
			DefaultTemplate.TargetType = typeof(NumInput);
			DefaultTemplate.VisualTree = new FrameworkElementFactory(typeof(NumInputVisual));
			Control.TemplateProperty.OverrideMetadata(typeof(NumInput), new FrameworkPropertyMetadata(DefaultTemplate));
			// The control itself is not focusable, so focus lands on the inner text box.
			UIElement.FocusableProperty.OverrideMetadata(typeof(NumInput), new FrameworkPropertyMetadata(false));
			// The defaults give a range of 0 to 100, with steps of 1 and 10.
			RangeBase.MaximumProperty.OverrideMetadata(typeof(NumInput), new FrameworkPropertyMetadata(100.0d));
			RangeBase.LargeChangeProperty.OverrideMetadata(typeof(NumInput), new FrameworkPropertyMetadata(10.0d));
			RangeBase.SmallChangeProperty.OverrideMetadata(typeof(NumInput), new FrameworkPropertyMetadata(1.0d));
			Control.ForegroundProperty.OverrideMetadata(typeof(NumInput), new FrameworkPropertyMetadata(SystemColors.WindowTextBrush));
			Control.BackgroundProperty.OverrideMetadata(typeof(NumInput), new FrameworkPropertyMetadata(SystemColors.WindowBrush));
		}

		public NumInput()
		{
			// A local value, which takes precedence over a template that a style provides.
			this.Template = DefaultTemplate;
		}

		[Category(CategoryName)]
		public string Format
		{
			get { return (string)GetValue(FormatProperty); }
			set { SetValue(FormatProperty, value); }
		}

		[Category(CategoryName)]
		public bool IsInteger
		{
			get { return (bool)GetValue(IsIntegerProperty); }
			set { SetValue(IsIntegerProperty, value); }
		}
		static void IsIntegerPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			NumInput p = (NumInput)d;
			// Switching the mode either way truncates Value toward zero, so 3.7 becomes 3 and -3.7
			// becomes -3.
			p.Value = (long)p.Value;
		}

		[Category(CategoryName)]
		public Thickness TextBoxMargin
		{
			get { return (Thickness)GetValue(TextBoxMarginProperty); }
			set { SetValue(TextBoxMarginProperty, value); }
		}

		[Category(CategoryName)]
		public bool ShowButton
		{
			get { return (bool)GetValue(ShowButtonProperty); }
			set { SetValue(ShowButtonProperty, value); }
		}
	}

#pragma warning restore 1591
}
