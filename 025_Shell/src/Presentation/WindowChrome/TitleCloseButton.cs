/*
 * Provides a title-bar button that closes the application's main window by sending it a Win32
 * WM_SYSCOMMAND message with SC_CLOSE through SendMessage. The close therefore runs the same
 * system-command handling as the window menu's Close item. This happens whichever window hosts the
 * button.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Shell.Foundation;

namespace Shell.Presentation.WindowChrome
{
    [ExcludeFromCodeCoverage /* Do not add unit tests to this file */]
    public class TitleCloseButton : Button
    {
        #region "ctor"

        static TitleCloseButton()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(TitleCloseButton), new FrameworkPropertyMetadata(typeof(TitleCloseButton)));
        }

        #endregion

        #region "Properties"

        /// <summary>
        /// SC_CLOSE and WM_SYSCOMMAND are the standard Win32 values, passed as wParam and message
        /// id respectively.
        /// </summary>
        private const int SC_CLOSE = 0xF060;
        private const int SYSCOMMAND = 0x0112;

        #endregion

        #region "Constructors"

        public TitleCloseButton()
        {
            Click += delegate
                         {
                             // The handle belongs to Application.Current.MainWindow, not to the
                             // window containing this button.
                             IntPtr mainWindowPtr = new WindowInteropHelper(System.Windows.Application.Current.MainWindow).Handle;
                             NativeMethods.SendMessage(mainWindowPtr, SYSCOMMAND, SC_CLOSE, 0);
                         };
        }

        #endregion
    }
}
