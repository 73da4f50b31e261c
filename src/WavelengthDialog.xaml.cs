/*
 * Lets the user pick a filter wavelength in nm, held in a dependency property so the XAML can bind
 * to it, and maps wavelengths to display colours. OK sets DialogResult to true, which closes a
 * window opened with ShowDialog and makes that call return true.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace SyneFen
{
    /// <summary>
    /// Interaction logic for WavelengthDialog.xaml
    /// </summary>
    public partial class WavelengthDialog : Window
    {
        public static readonly DependencyProperty WavelengthProperty =
            DependencyProperty.Register("Wavelength", typeof(int), typeof(WavelengthDialog));

        /// <summary>
        /// Bindings go through WavelengthProperty directly, not through this getter and setter.
        /// </summary>
        public int Wavelength
        {
            get
            {
                return (int)GetValue(WavelengthProperty);
            }
            set
            {
                SetValue(WavelengthProperty, value);
            }
        }

        public WavelengthDialog(int wavelength)
        {
            InitializeComponent();
            // FilterWheel passes 550 here when a slot has no wavelength yet.
            Wavelength = wavelength;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        /// <summary>
        /// The colour of a visible wavelength in nm by the usual piecewise approximation of the
        /// spectrum, dimmed towards both of its ends; black outside 380 to 780 nm.
        /// </summary>
        public static Color wavelengthToRGB(int wavelength)
        {
            double red, green, blue;
            if (wavelength < 380 || wavelength > 780)
                return Colors.Black;
            else if (wavelength < 440)
            {
                red = (440 - wavelength) / 60.0; green = 0; blue = 1;
            }
            else if (wavelength < 490)
            {
                red = 0; green = (wavelength - 440) / 50.0; blue = 1;
            }
            else if (wavelength < 510)
            {
                red = 0; green = 1; blue = (510 - wavelength) / 20.0;
            }
            else if (wavelength < 580)
            {
                // For example, 545 nm gives red = 35 / 70 = 0.5, green 1 and blue 0.
                red = (wavelength - 510) / 70.0; green = 1; blue = 0;
            }
            else if (wavelength < 645)
            {
                red = 1; green = (645 - wavelength) / 65.0; blue = 0;
            }
            else
            {
                red = 1; green = 0; blue = 0;
            }

            double factor = 1;
            // Dims the ends of the range: 380 nm gets 0.3 and 400 nm gets 0.3 + 0.7 · 20 / 40 =
            // 0.65. From 700 nm the factor falls back to 0.3 at 780 nm.
            if (wavelength < 420)
                factor = 0.3 + 0.7 * (wavelength - 380) / 40.0;
            else if (wavelength > 700)
                factor = 0.3 + 0.7 * (780 - wavelength) / 80.0;

            // Applies a 0.8 power and scales to 0 to 255. With factor 1, 0.5 becomes round(255 ·
            // 0.574) = 146, so 545 nm is (146, 255, 0).
            Func<double, byte> scale = c => (byte)Math.Round(255 * Math.Pow(c * factor, 0.8));
            return Color.FromRgb(scale(red), scale(green), scale(blue));
        }
    }
}
