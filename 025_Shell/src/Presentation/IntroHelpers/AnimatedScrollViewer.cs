/*
 * Adds a writable double dependency property to ScrollViewer, and each change of it scrolls the
 * viewer to that horizontal offset, so a binding or animation can drive scrolling.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace Shell.Presentation.IntroHelpers
{
    /// <summary>
    /// Custom ScrollViewer with animated horizontal offset
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class AnimatedScrollViewer : ScrollViewer
    {
        public static DependencyProperty CurrentHorizontalOffsetProperty =
            DependencyProperty.Register("CurrentHorizontalOffsetOffset",
                typeof(double), typeof(AnimatedScrollViewer),
                new PropertyMetadata(OnHorizontalChanged));

        /// <summary>
        /// Ignores objects that are not an AnimatedScrollViewer and passes the new value straight
        /// to ScrollToHorizontalOffset.
        /// </summary>
        private static void OnHorizontalChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AnimatedScrollViewer view = d as AnimatedScrollViewer;
            if (view != null)
            {
                view.ScrollToHorizontalOffset((double)e.NewValue);
            }
        }
    }
}
