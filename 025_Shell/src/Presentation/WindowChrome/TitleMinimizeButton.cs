/*
 * Provides a title-bar button that minimizes its hosting window on each click. Its static
 * constructor keys its default style to its own type.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace Shell.Presentation.WindowChrome
{
    [ExcludeFromCodeCoverage /* Do not add unit tests to this file */]
    public class TitleMinimizeButton : Button
    {
        #region "ctor"

        static TitleMinimizeButton()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(TitleMinimizeButton), new FrameworkPropertyMetadata(typeof(TitleMinimizeButton)));
        }

        #endregion

        #region "Properties"

        private Window ParentWindow
        {
            get { return Window.GetWindow(this); }
        }

        #endregion

        #region "Constructors"

        public TitleMinimizeButton()
        {
            Click += delegate(object sObj, RoutedEventArgs eArgs)
                         {
                             // When the button is not inside a window, GetWindow returns null and
                             // the click does nothing.
                             if (null != ParentWindow)
                                 ParentWindow.WindowState = WindowState.Minimized;
                         };
        }

        #endregion
    }
}
