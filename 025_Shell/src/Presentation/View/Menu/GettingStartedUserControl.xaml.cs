using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace Shell.Presentation.View.Menu
{
    [ExcludeFromCodeCoverage /* Do not add unit tests to this file */]
    public partial class GettingStartedUserControl
    {
        public GettingStartedUserControl()
        {
            InitializeComponent();
        }
    }
}
