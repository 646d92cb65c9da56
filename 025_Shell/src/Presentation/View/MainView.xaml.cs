/*
 * Runs the tray application's main window. It listens for string-token messages and mediator
 * messages, and on the UI thread it shows or hides itself, a dashboard balloon on the tray icon
 * and an error window. A Win32 hook on the window handle turns the system close command into Hide
 * and restores the window when a registered restore message arrives. The system menu is stripped
 * once the window loads, and each visibility change is logged as a start or stop timing marker.
 * The tray icon comes from the constructor that takes it and is disposed when the window finally
 * closes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using H.NotifyIcon;
using Shell.Technical_Services;
using Shell.Technical_Services.Messaging;
using Shell.Presentation.View.Dashboard;
using Shell.Domain.DataTransferObjects;
using System.Windows.Interop;
using Shell.Foundation;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Shell.Presentation.View
{
    [ExcludeFromCodeCoverage]
    public partial class MainView : Window
    {
        /// <summary>
        /// Win32 system command values that WndProc compares against the wParam of a system command
        /// message.
        /// </summary>
        private const int SC_CLOSE = 0xF060;    //Magic number of the button CLOSE
        private const int SC_MINIMIZE = 0xF020; //Magic number of the button MINIMIZE
        private const int SYSCOMMAND = 0x0112;  //System called the event

        /// <summary>
        /// OnLoaded uses these to clear the system menu style bit, which removes the control box
        /// from the caption.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x80000;

        [DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Set only by the constructor that takes a TaskbarIcon; every balloon handler and the
        /// closing handler dereference it, so that constructor is the one to use.
        /// </summary>
        private TaskbarIcon tb;
        /// <summary>
        /// Non-null while the error window opened by ShowOrCloseErrorWindow counts as open; the
        /// toggle decides on this field alone.
        /// </summary>
        private ErrorView errorView;

        public static IMediatorFacade MediatorFacade
        {
            get { return mediatorFacade; }
        }

        /// <summary>
        /// Shared by all MainView instances, and registration and unregistration go through this
        /// single facade.
        /// </summary>
        private static IMediatorFacade mediatorFacade = new MediatorFacade();

        public MainView()
        { 
            InitializeComponent();

            // Each token routes string messages to one handler; none of the four handlers reads
            // the string payload.
            Messenger.Default.Register<string>(this, "ShowAndActivateMainWindow", ShowAndActivateWindow);
            Messenger.Default.Register<string>(this, "CloseBatteryLowBalloonTip", CloseBalloon);
            Messenger.Default.Register<string>(this, "ShowDashboard", ShowDashboard);
            Messenger.Default.Register<string>(this, "ShowOrCloseErrorWindow", ShowOrCloseErrorWindow);

            // The window handle exists only after SourceInitialized, so the message hook is
            // attached here rather than in the constructor body.
            SourceInitialized += (sender, e) =>
                                     {
                                         HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
                                         if (source != null) source.AddHook(WndProc);
                                     };
            Closing += new System.ComponentModel.CancelEventHandler(MainView_Closing);
            // Registers this view with the mediator, which pairs with the sink attribute on
            // BatteryLowBalloonTip; the finalizer unregisters it.
            MediatorFacade.Register(this);
            Loaded += OnLoaded;
            IsVisibleChanged += OnIsVisibleChanged;
        }

        ~MainView()
        {
            MediatorFacade.Unregister(this);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // Reads the current style and clears only WS_SYSMENU, so every other style bit is
            // kept; by Loaded the handle is valid.
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
        }

        private static void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Writes a start or stop timing marker to the "RI" log category each time the window
            // is shown or hidden.
            if ((bool)e.NewValue == true)
            {
                Logger.Write("[TrackTimingStart:Main window.Visible]", "RI");
            }
            else
            {
                Logger.Write("[TrackTimingStop:Main window.Visible]", "RI");
            }
        }

        [MediatorMessageSink("ShowDashboardMessageBag")]
        private void BatteryLowBalloonTip(ShowDashboardMessageBag messageBag)
        {
            // Runs at once when already on the UI thread and otherwise queues to the dispatcher,
            // because the tray popup must be touched from the UI thread.
            DispatcherHelper.CheckBeginInvokeOnUI(
                () =>
            {
                if (messageBag.ShowDashboard)
                {
                    // An existing balloon is left alone, so repeated low-battery messages don't
                    // stack popups; this one fades out after 60 * 1000 = 60000 ms, one minute.
                    if (tb.CustomBalloon == null)
                    { 
                        DashboardView dashboardView = new DashboardView(); 
                        tb.ShowCustomBalloon(dashboardView, System.Windows.Controls.Primitives.PopupAnimation.Fade, 60 * 1000);
                    }
                }
                else
                {
                    // A bag with ShowDashboard false closes any open balloon, including one opened
                    // through ShowDashboard.
                    if (tb.CustomBalloon != null)
                    {
                        tb.CloseBalloon();
                    }
                }
            });
        }

        public MainView(TaskbarIcon tb) : this()
        {
            this.tb = tb;
        }

        private void ShowAndActivateWindow(String obj)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(
                () =>
            {
                this.Show();
                this.Activate();

                if (this.WindowState == WindowState.Minimized)
                {
                    // Remember that you must call Show() BEFORE setting the window state.
                    this.WindowState = WindowState.Normal;
                }
            });
        }

        private void ShowOrCloseErrorWindow(String obj)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(
                () =>
                {
                    // This is a toggle: the first message creates an error window owned by this
                    // window, and the next closes it and clears the field so that the following
                    // message opens a fresh one.
                    if (errorView == null)
                    {
                        errorView = new ErrorView()
                            {
                                Owner = this
                            };
                        errorView.Closed += (sender, args) => errorView = null;

                        errorView.Show();
                    }
                    else
                    {
                        errorView.Close();
                        errorView = null;
                    }
                });
        }

        private void ShowDashboard(String obj)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(
                () =>
                    {
                        // Toggles the dashboard balloon; the null timeout keeps it open until the
                        // next ShowDashboard, a CloseBatteryLowBalloonTip or a bag with
                        // ShowDashboard false.
                        if (tb.CustomBalloon == null)
                        {
                            DashboardView dashboardView = new DashboardView();
                            tb.ShowCustomBalloon(dashboardView, System.Windows.Controls.Primitives.PopupAnimation.Fade, null);
                        }
                        else
                        {
                            tb.CloseBalloon();
                        }
                    });
        }

        private void CloseBalloon(String obj)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(
               () =>
               {
                   if (tb.CustomBalloon != null)
                   {
                       tb.CloseBalloon();
                   }
               });
        }

        #region WndProc
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref Boolean handled)
        {
            // The restore message id is registered on the first hook call and cached in App;
            // Windows gives every caller the same id for the same name.
            if (App.msgRestoreId == 0)
            {
                App.msgRestoreId = NativeMethods.RegisterWindowMessage(App.RESTORE_MSG_NAME);
            }

            // A system close command, such as Alt+F4, is marked handled and the window is only
            // hidden, so the application keeps running behind its tray icon.
            if (msg == SYSCOMMAND)
                if (SC_CLOSE == wParam.ToInt32())
                {
                    DispatcherHelper.CheckBeginInvokeOnUI(
                        () => this.Hide());
                    handled = true;
                }

            // When the registered restore message arrives, the window is shown, activated and
            // taken out of the minimised state.
            if (msg == App.msgRestoreId)
            {
                ShowAndActivateWindow(null);
                handled = true;
            }

            return IntPtr.Zero;
        }
        #endregion

        /// <summary>
        /// WndProc turns a system close into Hide, so reaching Closing means the window is really
        /// going away, and disposing the icon removes it from the notification area.
        /// </summary>
        private void MainView_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            tb.Dispose();
        }
    }
}
