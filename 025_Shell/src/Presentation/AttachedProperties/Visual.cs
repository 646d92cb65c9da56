using System.Windows;

namespace Shell.Presentation.AttachedProperties
{
    /// <summary>
    /// Attached property for WPF controls
    /// </summary>
    public static class Visual
    {
        /// <summary>
        /// ReadOnly Read Only attached property
        /// </summary>
        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.RegisterAttached("IsReadOnly", typeof(bool), typeof(Visual),
            new UIPropertyMetadata(false));

        /// <summary>
        /// IsVisible Is Visible attached property
        /// </summary>
        public static readonly DependencyProperty IsVisibleProperty =
            DependencyProperty.RegisterAttached("IsVisible", typeof(bool), typeof(Visual),
            new PropertyMetadata(true, VissibilityChanged));

        /// <summary>
        /// IsNotVisible Is Not Visible attached property
        /// </summary>
        public static readonly DependencyProperty IsNotVisibleProperty =
            DependencyProperty.RegisterAttached("IsNotVisible", typeof(bool), typeof(Visual),
            new UIPropertyMetadata(false, VissibilityChanged));

        /// <summary>
        /// NotVisibleState NOT Visible State attached property
        /// </summary>
        public static readonly DependencyProperty NotVisibleStateProperty =
            DependencyProperty.RegisterAttached("NotVisibleState", typeof(Visibility), typeof(Visual),
            new UIPropertyMetadata(Visibility.Collapsed));

        private static void VissibilityChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            UIElement uiElement = obj as UIElement;
            if (uiElement == null)
            {
                return;
            }

            // is not visible - this visibility when IsVisible == false
            Visibility notVisibilityState = GetNotVisibleState(uiElement);

            // is visible - is the element vissible?
            bool isVisible = GetIsVisible(uiElement);

            // is not visible - is the element not vissible?
            bool isNotVisible = GetIsNotVisible(uiElement);

            if (isVisible && !isNotVisible)
            {
                uiElement.Visibility = Visibility.Visible;
            }
            else
            {
                // notVisibilityState - state of visibility of the element if the element is not visible
                uiElement.Visibility = notVisibilityState;
            }
        }

        /// <summary>
        /// Gets the is read only.
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <returns>indication that the element is read only</returns>
        public static bool GetIsReadOnly(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsReadOnlyProperty);
        }

        /// <summary>
        /// Sets the is read only.
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <param name="value">if set to <c>true</c> [value].</param>
        public static void SetIsReadOnly(DependencyObject obj, bool value)
        {
            obj.SetValue(IsReadOnlyProperty, value);
        }

        /// <summary>
        /// Gets the is visible.
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <returns>indication that the element is visible</returns>
        public static bool GetIsVisible(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsVisibleProperty);
        }

        /// <summary>
        /// Sets the is visible.
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <param name="value">if set to <c>true</c> [value].</param>
        public static void SetIsVisible(DependencyObject obj, bool value)
        {
            obj.SetValue(IsVisibleProperty, value);
        }

        /// <summary>
        /// Gets the is not visible.
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <returns>Indication that the element shoud be not visible</returns>
        public static bool GetIsNotVisible(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsNotVisibleProperty);
        }

        /// <summary>
        /// Sets the is not visible.
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <param name="value">if set to <c>true</c> [value].</param>
        public static void SetIsNotVisible(DependencyObject obj, bool value)
        {
            obj.SetValue(IsNotVisibleProperty, value);
        }

        /// <summary>
        /// Gets the Is Not Visible state of the element.
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <returns>visibility of the element when it is not visible</returns>
        public static Visibility GetNotVisibleState(DependencyObject obj)
        {
            return (Visibility)obj.GetValue(NotVisibleStateProperty);
        }

        /// <summary>
        /// Sets the is Not Visible state of the element.
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <param name="value">visibility of the element when it is not visible.</param>
        public static void SetNotVisibleState(DependencyObject obj, Visibility value)
        {
            obj.SetValue(NotVisibleStateProperty, value);
        }
    }
}
