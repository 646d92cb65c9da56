/*
 * Provides a title-bar button with a fixed tooltip whose click broadcasts "Navigating" under the
 * token "NavigateToggleMenuView" on the default MvvmLight Messenger. Opening or closing the menu
 * is left to whichever recipient listens on that token.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;

namespace Shell.Presentation.WindowChrome
{
    [ExcludeFromCodeCoverage /* Do not add unit tests to this file */]
    public class MenuButton : Button
    {
        #region "ctor"

        static MenuButton()
        {
            // Points the default style key at this type so a style keyed to MenuButton applies.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(MenuButton), new FrameworkPropertyMetadata(typeof(MenuButton)));
        }

        #endregion

        #region "Properties"

        private Window ParentWindow
        {
            get
            {
                return Window.GetWindow(this);
            }
        }

        #endregion

        #region "Constructors"

        public MenuButton()
        {
            ToolTip = "Help, Bluetooth Connections and General Settings";
            Click += delegate
            {
                // The message string itself carries no menu state; only the token selects the
                // recipient.
                Messenger.Default.Send("Navigating", "NavigateToggleMenuView");
            };
        }

        #endregion
    }
}
