/*
 * Moves keyboard focus and Tab navigation between the page content and a modal dialog. The
 * constructor binds IsModalDialogShown to the data context's CurrentDialogViewModel through an
 * InvertableNullToBooleanConverter with the parameter "Inverted". Every change of that property
 * runs OnIsModalDialogShownChanged. On true it saves the content's Tab mode, turns Tab off there
 * and makes Tab cycle inside the dialog; on false it restores the saved mode and focuses the
 * content.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Shell.Application.ViewModel;
using Shell.Presentation.Converters;

namespace Shell.Presentation.View
{
    /// <summary>
    /// Interaction logic for HomeUserControl.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class HomeUserControl : UserControl
    {
        public HomeUserControl()
        {
            this.InitializeComponent();

            TraversalRequest = new TraversalRequest(FocusNavigationDirection.First);

            // The binding source is whatever DataContext holds at this point in the constructor.
            var binding = new Binding("CurrentDialogViewModel")
                {
                    Source = DataContext,
                    Converter = new InvertableNullToBooleanConverter(),
                    ConverterParameter = "Inverted"
                };
            this.SetBinding(IsModalDialogShownProperty, binding);
        }

        public static readonly DependencyProperty IsModalDialogShownProperty =
            DependencyProperty.Register("IsModalDialogShown", typeof (bool), typeof (HomeUserControl), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsModalDialogShownChanged));

        /// <summary>
        /// Tab mode of CurrentContentControl saved when a dialog opens; until the first true it
        /// holds the enum's default value.
        /// </summary>
        public KeyboardNavigationMode CachedKeyboardNavigationMode;
        public readonly TraversalRequest TraversalRequest;

        private static void OnIsModalDialogShownChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var originator = (HomeUserControl)d;
            if ((bool)e.NewValue)
            {
                // Saved before being overwritten, so the false branch can put the content's own
                // Tab mode back.
                originator.CachedKeyboardNavigationMode = KeyboardNavigation.GetTabNavigation(originator.CurrentContentControl);
                KeyboardNavigation.SetTabNavigation(originator.CurrentContentControl, KeyboardNavigationMode.None);
                if (originator.DialogContentControl != null) 
                {
                    // Cycle keeps Tab inside the dialog. This step is skipped when there is no
                    // dialog control, and the content is still left with Tab off.
                    KeyboardNavigation.SetTabNavigation(originator.DialogContentControl, KeyboardNavigationMode.Cycle);
                    Keyboard.Focus(originator.DialogContentControl);
                }
            }
            else
            {
                // Restores the mode saved by the last true, then gives keyboard focus back to the
                // content.
                KeyboardNavigation.SetTabNavigation(originator.CurrentContentControl, originator.CachedKeyboardNavigationMode);
                Keyboard.Focus(originator.CurrentContentControl);
            }
        }
    }
}
