/*
 * Lets the user pick a brush by clicking a swatch button or by typing a color string and pressing
 * Enter. Both paths set SelectedColor, whose change callback refreshes the preview and hex text,
 * then uncheck ToggleColor and raise ColorChanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MuLauncher.Admin.Controls
{
    public partial class ColorPickerButton : UserControl
    {
        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register(nameof(SelectedColor), typeof(SolidColorBrush), typeof(ColorPickerButton),
                new PropertyMetadata(Brushes.Black, OnSelectedColorChanged));

        public SolidColorBrush SelectedColor
        {
            get => (SolidColorBrush)GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }

        public event RoutedEventHandler ColorChanged;

        public ColorPickerButton()
        {
            InitializeComponent();
        }

        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A null new value fails this check, so preview and text keep the previous brush.
            if (d is ColorPickerButton ctrl && e.NewValue is SolidColorBrush newBrush)
            {
                ctrl.ColorPreview.Background = newBrush;
                // Shows #AARRGGBB form, so black appears as #FF000000.
                ctrl.TxtColorHex.Text = newBrush.Color.ToString();
            }
        }

        private void Color_Click(object sender, RoutedEventArgs e)
        {
            // Swatch buttons share this handler and their own Background is the chosen brush;
            // non-solid backgrounds are ignored.
            if (sender is Button btn && btn.Background is SolidColorBrush brush)
            {
                SelectedColor = brush;
                ToggleColor.IsChecked = false;
                ColorChanged?.Invoke(this, new RoutedEventArgs());
            }
        }

        private void TxtCustomHex_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                try
                {
                    var converter = new BrushConverter();
                    // Accepts color names or hex such as #F00; unparseable text throws and the
                    // empty catch leaves the selection unchanged.
                    if (converter.ConvertFromString(TxtCustomHex.Text) is SolidColorBrush brush)
                    {
                        SelectedColor = brush;
                        ToggleColor.IsChecked = false;
                        ColorChanged?.Invoke(this, new RoutedEventArgs());
                    }
                }
                catch { }
            }
        }
    }
}
