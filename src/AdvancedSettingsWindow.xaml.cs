/*
 * Binds each wheel group box to its own FilterWheel, so that box's controls read and write that
 * wheel's settings.
 */
using System.Windows;

namespace SyneFen
{
    /// <summary>
    /// Interaction logic for AdvancedSettingsWindow.xaml
    /// </summary>
    public partial class AdvancedSettingsWindow : Window
    {
        public AdvancedSettingsWindow(FilterWheel wheel1, FilterWheel wheel2)
        {
            InitializeComponent();
            this.gbWheel1.DataContext = wheel1;
            this.gbWheel2.DataContext = wheel2;
        }
    }
}
