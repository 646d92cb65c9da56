/*
 * WPF code-behind for a menu user control, excluded from coverage; only loads its XAML layout.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace Shell.Presentation.View.Menu
{
    [ExcludeFromCodeCoverage]
    public partial class MenuUserControl : UserControl
    {
        public MenuUserControl()
        {
            // Elements declared in the XAML exist only after this call.
            InitializeComponent();
        }
    }
}
