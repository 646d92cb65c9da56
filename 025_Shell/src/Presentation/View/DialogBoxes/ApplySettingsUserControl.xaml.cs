/*
 * Code-behind for a dialog that loads its XAML layout and starts keyboard focus on the No button.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace Shell.Presentation.View.DialogBoxes
{
    /// <summary>
    /// Interaction logic for ApplySettingsUserControl.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class ApplySettingsUserControl : UserControl
    {
        public ApplySettingsUserControl()
        {
            InitializeComponent();
            // This must follow InitializeComponent, because NoButton exists only once the XAML is
            // loaded.
            NoButton.Focus();
        }
    }
}
