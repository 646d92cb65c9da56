/*
 * Code-behind for an error window that broadcasts a string message through the MVVM Light default
 * messenger when it closes, so listeners elsewhere can react.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;

namespace Shell.Presentation.View
{
    /// <summary>
    /// Interaction logic for ErrorView.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class ErrorView: Window
    {
        public ErrorView()
        {
            InitializeComponent();

            Closed += OnClosed;
        }

        private static void OnClosed(object sender, EventArgs e)
        {
            // The same string is both the message content and the token, so only recipients
            // registered with that token receive it.
            Messenger.Default.Send("ShowOrCloseErrorWindow", "ShowOrCloseErrorWindow");
        }
    }
}
