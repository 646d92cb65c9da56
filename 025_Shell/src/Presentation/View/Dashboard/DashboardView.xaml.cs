/*
 * Writes start and stop timing markers to the log, under category "RI", each time the dashboard
 * becomes visible or hidden. It also closes the tray balloon that hosts the view when its close
 * button is clicked.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using H.NotifyIcon;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Shell.Presentation.View.Dashboard
{
    [ExcludeFromCodeCoverage /* Do not add unit tests to this file */]
    public partial class DashboardView
    {
        public DashboardView()
        {
            InitializeComponent();
            IsVisibleChanged += OnIsVisibleChanged;
        }

        /// <summary>
        /// NewValue carries the new IsVisible value as a boxed bool. True logs the start marker and
        /// false logs the stop marker, so each show/hide pair brackets one visible span.
        /// </summary>
        static void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                Logger.Write("[TrackTimingStart:Dashboard.Visible]", "RI");
            }
            else
            {
                Logger.Write("[TrackTimingStop:Dashboard.Visible]", "RI");
            }
        }

        private void OnCloseButtonClick(object sender, RoutedEventArgs e)
        {
            // Looks up the tray icon whose balloon hosts this view, so closing acts on that
            // balloon.
            TaskbarIcon ti = TaskbarIcon.GetParentTaskbarIcon(this);
            ti.CloseBalloon();
        }
    }
}
