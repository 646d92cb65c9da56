/*
 * Starts the WPF tray application as one instance per session. The constructor quits if the Xpress
 * registry key points to a different folder than this executable. Otherwise it logs environment
 * data, widens the thread pool and sends every unhandled-exception source to one logger. OnStartup
 * claims a named mutex: a second instance broadcasts a registered window message and exits, while
 * the first calls base.OnStartup. AppStartup boots the application layer, reads command-line
 * switches, registers for restart, wires the tray icon and main window, and logs startup time
 * measured from the constructor. OnExit releases the mutex.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Threading;
using H.NotifyIcon;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Microsoft.Win32;
using Shell.Application.ViewModel;
using Shell.Foundation;
using Shell.Presentation.View;
using Shell.Properties;
using AppEnvironment = System.Environment;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace Shell
{
    [ExcludeFromCodeCoverage]
    public partial class App
    {
        /// <summary>
        /// Id of the registered restore window message. 0 means it is not registered yet, so
        /// OnStartup registers it at most once per process before broadcasting.
        /// RegisterWindowMessage returns the same id for the same name in every process, which lets
        /// separate instances agree on it.
        /// </summary>
        public static int msgRestoreId = 0;
        /// <summary>
        /// Name passed to RegisterWindowMessage; a window must register this exact string to
        /// recognise the restore broadcast.
        /// </summary>
        public static string RESTORE_MSG_NAME = "Fenlario_Shell";

        static App()
        {
            // Runs once, on the thread that first touches App, so MvvmLight's DispatcherHelper
            // records that thread's dispatcher before any view model marshals work through it.
            DispatcherHelper.Initialize();
        }

        public App()
        {

            // This check comes before any logging or handler setup, so a process that exits here
            // writes none of the startup log lines below.
            if (IsXpressInstalled())
            {
                var xpressPath = XpressInstallationPath();
                var shellPath = AppDomain.CurrentDomain.BaseDirectory;
                //Exit if Fenlario Xpress is installed in a different folder
                if (!string.Equals(xpressPath, shellPath, StringComparison.InvariantCultureIgnoreCase))
                {
                    // If the key exists but has no Path value, xpressPath is null and can never
                    // equal the base directory, so the process ends here with exit code 0. The
                    // comparison is a plain case-insensitive string match, so a trailing backslash
                    // on only one side also counts as a different folder.
                    AppEnvironment.Exit(0);
                }
            }

            Logger.Write("****************************************************");
            Logger.Write(string.Format("Starting {0} version {1}", Assembly.GetExecutingAssembly().CodeBase,
                Assembly.GetExecutingAssembly().GetName().Version));
            Logger.Write(string.Format("Windows version: {0}, {1}", AppEnvironment.OSVersion, AppEnvironment.Is64BitOperatingSystem ? "64-bit" : "32-bit"));
            Logger.Write("[Start]", "RI");

            // Started here and stopped at the end of AppStartup, so the logged startup time also
            // covers handler setup, the mutex check and window creation.
            stopWatch = new Stopwatch();
            stopWatch.Start();

            var workerThreadsMin = 0;
            var completionPortsMin = 0;
            ThreadPool.GetMinThreads(out workerThreadsMin, out completionPortsMin);
            Logger.Write(string.Format("ThreadPool information GetMinThreads: workerThreads: {0} completionPortThreads {1}", workerThreadsMin, completionPortsMin));

            var workerThreadsMax = 0;
            var completionPortsMax = 0;
            ThreadPool.GetMaxThreads(out workerThreadsMax, out completionPortsMax);
            Logger.Write(string.Format("ThreadPool information GetMaxThreads: workerThreads: {0} completionPortThreads {1}", workerThreadsMax, completionPortsMax));
            // Raises the minimum worker thread count to the maximum, so the pool creates worker
            // threads on demand without its gradual injection delay; the completion port minimum
            // is kept as it was read.
            ThreadPool.SetMinThreads(workerThreads: workerThreadsMax, completionPortThreads: completionPortsMin);

            // Connection strings that use |DataDirectory| resolve to the user's roaming
            // application data folder.
            AppDomain.CurrentDomain.SetData("DataDirectory", AppEnvironment.GetFolderPath(AppEnvironment.SpecialFolder.ApplicationData));

            System.Windows.Forms.Application.ThreadException += WinForm_UIThreadException;
            // Makes WinForms UI-thread exceptions raise ThreadException instead of ending the
            // process; this mode has to be set before any WinForms control is created.
            System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);

            AppDomain.CurrentDomain.UnhandledException += CurrentAppDomain_UnhandledException;

            // WPF raises Application.DispatcherUnhandledException from the dispatcher's own event,
            // so one UI-thread exception is logged twice, under two descriptions. Neither handler
            // sets Handled.
            Dispatcher.UnhandledException += Dispatcher_UnhandledException;
            DispatcherUnhandledException += App_DispatcherUnhandledException;

            // Fires when a faulted Task whose exception was never observed is finalized; the
            // handler only logs and does not call SetObserved.
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        }

        private static void WinForm_UIThreadException(object sender, ThreadExceptionEventArgs e)
        {
            LogUnhandledException(e.Exception, "WinForm_UIThreadException");
        }

        private static void CurrentAppDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed object and may not be an Exception; such values are skipped
            // and not logged.
            Exception exception = e.ExceptionObject as Exception;
            if (exception != null)
            {
                LogUnhandledException(exception, "CurrentAppDomain_UnhandledException");
            }
        }

        private static void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            LogUnhandledException(e.Exception, "Dispatcher_UnhandledException");
        }

        private static void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            LogUnhandledException(e.Exception, "App_DispatcherUnhandledException");
        }

        private static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            LogUnhandledException(e.Exception, "TaskScheduler_UnobservedTaskException");
        }

        /// <summary>
        /// Writes each exception twice: first as a general entry, then under category RI with the
        /// exception and description as extended properties. Both entries use the text "Unhandled
        /// Exception - " followed by the handler name.
        /// </summary>
        private static void LogUnhandledException(Exception exception, string description)
        {
            Logger.Write(exception, string.Format("Unhandled Exception - {0}", description));

            var exceptionParameter = new Dictionary<string, object>
            {
                { "Exception", exception },
                { "Description", string.Format("Unhandled Exception - {0}", description) }
            };
            Logger.Write("[Exception]", "RI", exceptionParameter);
        }

        private void AppStartup(object sender, StartupEventArgs e)
        {
            // Runs before Boot.ViewModelLocator is read below for the tray icon's DataContext. The
            // render mode line turns off hardware acceleration for every window in the process.
            Shell.Application.Boot.Initialize();
            RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

            bool startMinimized = false;
            // Switches match exactly and case-sensitively, and unknown ones are ignored. "crashed"
            // is the command line registered with RegisterApplicationRestart, so it appears when
            // Windows restarts the app.
            for (int i = 0; i != e.Args.Length; ++i)
            {
                switch (e.Args[i])
                {
                    case "/minimized":
                        startMinimized = true;
                        break;
                    case "crashed":
                        Logger.Write("Automatically restarted after a crash");
                        break;
                }
            }

            RegisterForRestart();

            var dashboard = (TaskbarIcon)FindResource("Dashboard");
            if (dashboard != null)
            {
                // The tray icon binds to the dashboard view model taken from the locator.
                dashboard.DataContext = Shell.Application.Boot.ViewModelLocator.DashboardViewModel;
                // A tray icon declared as a resource is never loaded into a window: create it.
                dashboard.ForceCreate(false);
            }

            // The main window gets the tray icon. Showing it minimized and then hiding it creates
            // the window without leaving it visible. It is shown again and restored to Normal only
            // when /minimized was not passed.
            var main = new MainView(dashboard);
            main.WindowState = WindowState.Minimized;
            main.Show();
            main.Hide();

            if (!startMinimized)
            {
                main.Show();
                main.WindowState = WindowState.Normal;
            }

            // show startup time

            stopWatch.Stop();
            var ts = stopWatch.Elapsed;
            // Hundredths are milliseconds / 10 and hours are dropped: an elapsed time of 1 min
            // 5.678 s logs as 01:05.67.
            Logger.Write(String.Format("Startup time: {0:00}:{1:00}.{2:00}", ts.Minutes, ts.Seconds, (ts.Milliseconds / 10)));
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                bool createdNew;
                // Creating the named mutex with initial ownership both tests for it and claims it.
                // createdNew is false when another process in the same session (the Local\
                // namespace) already created it.
                _appMutex = new Mutex(true, "Local\\Fenlario_Shell", out createdNew);
                if (createdNew == false)
                {
                    if (msgRestoreId == 0)
                    {
                        msgRestoreId = NativeMethods.RegisterWindowMessage(RESTORE_MSG_NAME);
                    }
                    // HWND_BROADCAST posts the restore message to all top-level windows so the
                    // running instance can react. PostMessage does not wait for them, and this
                    // process exits right after.
                    NativeMethods.PostMessage(NativeMethods.HWND_BROADCAST, msgRestoreId, 0, 0);
                    AppEnvironment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                // Any failure while creating the mutex or signalling shows the exception text plus
                // a localized exit notice, then ends the process.
                MessageBox.Show(ex.Message + "\n\n" + Shell.Properties.Resources.APP_EXITING, Shell.Properties.Resources.ERROR_MESSAGEBOX_TITLE);
                AppEnvironment.Exit(0);
            }

            // For the special case of exceptions during startup, we bypass the MVVM-pattern and shut the application down directly
            if (_appMutex.WaitOne(0, false))
            {
                // This thread already owns the mutex from its creation, so the zero-timeout wait
                // succeeds at once. base.OnStartup raises the Startup event.
                base.OnStartup(e);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Logger.Write("OnExit begin");
            if (_appMutex != null)
            {
                // ReleaseMutex has to run on the owning thread, which is the UI thread that
                // created the mutex in OnStartup.
                _appMutex.ReleaseMutex();
            }
            Logger.Write("OnExit complete");

            base.OnExit(e);
        }

        private static bool IsXpressInstalled()
        {
            // Opens the key read-only; only the key's existence matters here, and the Path value
            // is read separately.
            var regKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Fenlario\\Xpress");
            if (regKey != null)
            {
                regKey.Close();
                regKey.Dispose();
                return true;
            }
            return false;
        }

        private static string XpressInstallationPath()
        {
            try
            {
                var regKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Fenlario\\Xpress");
                // A missing Path value yields null, not an exception. A missing key leaves regKey
                // null, so GetValue throws, and the catch turns that into an empty string.
                var path = (string)regKey.GetValue("Path");
                regKey.Close();
                regKey.Dispose();

                return path;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static void RegisterForRestart()
        {
            //Applicable to Windows Vista, Windows 7, and later - Only register if OS is Vista or later
            if (AppEnvironment.OSVersion.Version.Major >= 6)
            {
                // Windows will not restart the app after an installer update or a system reboot. A
                // restart passes "crashed" as the argument that AppStartup checks.
                var restrictions = NativeMethods.RestartRestrictions.NotOnPatch | NativeMethods.RestartRestrictions.NotOnReboot;
                NativeMethods.RegisterApplicationRestart("crashed", (int)restrictions);
            }
        }

        /// <summary>
        /// Static so it lives for the whole process; it stays null until OnStartup creates it,
        /// which is why OnExit checks for null.
        /// </summary>
        private static Mutex _appMutex;
        private readonly Stopwatch stopWatch;
    }
}
