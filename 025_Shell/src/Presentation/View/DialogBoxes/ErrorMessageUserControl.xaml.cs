/*
 * Code-behind for an error dialog that loads its XAML layout and starts keyboard focus on the OK
 * button.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace Shell.Presentation.View.DialogBoxes
{
    /// <summary>
    /// Interaction logic for ErrorMessageUserControl.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class ErrorMessageUserControl : UserControl
    {
        public ErrorMessageUserControl()
        {
            InitializeComponent();
            // This must follow InitializeComponent, because OkButton exists only once the XAML is
            // loaded.
            OkButton.Focus();
        }
    }
}
