/*
 * Shows a settings window whose bindings all resolve against the given Spinner, set as the
 * window's data context.
 */
using System.Windows;

namespace SyneFen
{
    /// <summary>
    /// Interaction logic for AdvancedSpinningSettings.xaml
    /// </summary>
    public partial class AdvancedSpinningSettings : Window
    {
        public AdvancedSpinningSettings(Spinner spinner)
        {
            InitializeComponent();
            this.DataContext = spinner;
        }
    }
}
