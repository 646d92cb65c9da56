/*
 * Provides a title-bar button that switches its hosting window between maximized and normal on
 * each click. It also registers two attached Visibility properties, ShowGrid and ShowBorder, for
 * templates to read. Both default to Visible and are marked AffectsRender, so changing either one
 * triggers a re-render.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace Shell.Presentation.WindowChrome
{
    [ExcludeFromCodeCoverage /* Do not add unit tests to this file */]
    public class MaximizeButton : Button
    {
        public static readonly DependencyProperty ShowGridProperty;
        public static readonly DependencyProperty ShowBorderProperty;

        public static void SetShowGrid(UIElement element, Visibility value)
        {
            element.SetValue(ShowGridProperty, value);
        }

        public static Visibility GetShowGrid(UIElement element)
        {
            return (Visibility)element.GetValue(ShowGridProperty);
        }

        public static void SetShowBorder(UIElement element, Visibility value)
        {
            element.SetValue(ShowBorderProperty, value);
        }

        public static Visibility GetShowBorder(UIElement element)
        {
            return (Visibility)element.GetValue(ShowBorderProperty);
        }

        static MaximizeButton()
        {
            ShowGridProperty = DependencyProperty.RegisterAttached("ShowGrid", typeof(Visibility), typeof(MaximizeButton), new FrameworkPropertyMetadata(Visibility.Visible, FrameworkPropertyMetadataOptions.AffectsRender));
            ShowBorderProperty = DependencyProperty.RegisterAttached("ShowBorder", typeof(Visibility), typeof(MaximizeButton), new FrameworkPropertyMetadata(Visibility.Visible, FrameworkPropertyMetadataOptions.AffectsRender));
            // Without this override the button would pick up the plain Button style instead of a
            // style keyed to MaximizeButton.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(MaximizeButton), new FrameworkPropertyMetadata(typeof(MaximizeButton)));
        }

        private Window ParentWindow
        {
            // Window.GetWindow resolves the hosting window on each access and returns null when
            // the button is not inside a window.
            get { return Window.GetWindow(this); }
        }

        public MaximizeButton()
        {
           Click += delegate(object sObj, RoutedEventArgs eArgs)
               {
                   if (null != ParentWindow)
                       ParentWindow.WindowState = ParentWindow.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
               };
        }
    }
}
