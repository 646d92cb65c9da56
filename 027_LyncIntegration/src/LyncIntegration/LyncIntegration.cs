/*
 * Exposes the Skype for Business integration as a MEF part and as its own settings provider. The
 * constructor sets the settings file path, starts in an "unable to start" state and checks the
 * registry once for an install. Start runs a task that builds a hidden form around a
 * LyncIntegrationManager and runs a message loop on it. Device and focus changes are passed to
 * that form's thread, and Stop invokes ExitWindow there to end the loop. Listeners learn of state
 * changes through PropertyChanged and of a failed worker task through ExceptionFromWorkerThread.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Microsoft.Win32;
using SoftphoneSettingsInterface;
using SoftphoneSettingsInterface.Settings;
using SoftphoneIntegrationPartInterface;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

[assembly: CLSCompliant(false)]

namespace LyncIntegration
{
    /// <summary>
    /// Exported under ISoftphoneIntegrationPart so a MEF container can discover and create it; the
    /// same instance also serves the settings and property-change contracts.
    /// </summary>
    [Export(typeof(ISoftphoneIntegrationPart))]
    public class LyncIntegration : ISoftphoneIntegrationPart, ISoftphoneSettings, INotifyPropertyChanged
    {
        public const String SOFTPHONE_NAME = "Microsoft Skype for Business";

        /// <summary>
        /// Fixed identity returned by Id; the SoftphoneInFocus setter compares the host's focused
        /// part id against it.
        /// </summary>
        private static readonly Guid SOFTPHONE_ID = new Guid("8C96B712-203E-4253-8E8B-E969FA696084");

        PropertyChangedEventHandler _propertyChanged;
        /// <summary>
        /// Hidden form that owns the worker thread's message loop. It is null before Start creates
        /// it and after ExitWindow, and DeviceAdded, DeviceRemoved and the focus setter skip
        /// forwarding while it is null.
        /// </summary>
        private HiddenForm _window;
        /// <summary>
        /// Result of the last SoftphoneInFocus assignment: true only when the focused id equals Id.
        /// </summary>
        private bool _softphoneInFocus;
        private ChangedHandler<Exception> _exceptionFromWorkerThreadChanged;
        private Guid _currentlyFocusedSoftphonePartId;
        /// <summary>
        /// Copy kept by SetPresenceEnabled; Settings reads the value from SettingsStore instead,
        /// and ChangeSetting writes the store without touching this field.
        /// </summary>
        private bool _setPresenceEnabled;
        private bool _isStarted;
        private readonly Guid _setPresenceEnabledSettingId = new Guid("EDAE2393-0EAA-49A0-880B-0F6A107C75FC");
        private readonly Guid _settingsGroupId = new Guid("E81AE15F-9F63-4915-B0E2-E5288AE435F2");
        /// <summary>
        /// Returns to the "unable to start" state when the worker task faults;
        /// UpdateIntegrationState is the path that also raises PropertyChanged for it.
        /// </summary>
        private IntegrationState _currentIntegrationState;
        private bool _isSoftphoneInstalled;

        public LyncIntegration()
        {
            _currentlyFocusedSoftphonePartId = Guid.Empty;
            // The setter only hands a path to SettingsStore, so settings end up in a per-class
            // subfolder of the roaming AppData folder.
            DataFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "%DATA_FOLDER%");
            // Set without OnPropertyChanged because no handler can be subscribed while the
            // constructor is still running.
            SetCurrentIntegrationState(new IntegrationState(false, String.Format(CultureInfo.CurrentCulture, Labels.UNABLE_TO_START_SOFTPHONE, SOFTPHONE_NAME)));
            // The registry check runs only here, so IsSoftphoneInstalled never sees an install
            // made while this instance is alive.
            SetIsSoftphoneInstalled(CheckIfLyncIsInstalled());
        }

        #region ISoftphoneIntegrationPart - Events

        /// <summary>
        /// Subscription needs no lock: each pass combines the handler with a snapshot and publishes
        /// it with CompareExchange, retrying if the field changed meanwhile. Example: A reads null,
        /// B stores X first, so A's exchange returns X instead of null and A combines X with its
        /// own handler on the next pass, losing no subscriber.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler originalHandler;
                PropertyChangedEventHandler currentHandler = _propertyChanged;
                do
                {
                    originalHandler = currentHandler;
                    var newHandler = (PropertyChangedEventHandler)Delegate.Combine(originalHandler, value);
                    currentHandler = Interlocked.CompareExchange(ref _propertyChanged, newHandler, originalHandler);
                } while (!ReferenceEquals(currentHandler, originalHandler));
            }
            remove
            {
                PropertyChangedEventHandler originalHandler;
                PropertyChangedEventHandler currentHandler = _propertyChanged;
                do
                {
                    originalHandler = currentHandler;
                    var newHandler = (PropertyChangedEventHandler)Delegate.Remove(originalHandler, value);
                    currentHandler = Interlocked.CompareExchange(ref _propertyChanged, newHandler, originalHandler);
                } while (!ReferenceEquals(currentHandler, originalHandler));
            }
        }

        /// <summary>
        /// Raises PropertyChanged only on a real change, judged by IntegrationState.Equals, so
        /// repeated identical reports stay silent.
        /// </summary>
        internal void UpdateIntegrationState(IntegrationState newState)
        {
            if (CurrentIntegrationState.Equals(newState))
                return;

            SetCurrentIntegrationState(newState);
            OnPropertyChanged("CurrentIntegrationState");
        }

        /// <summary>
        /// Control.Invoke blocks the caller until InvokeDeviceAdded has run on the form's thread,
        /// which keeps the form's device handling on one thread. Exceptions, including those the
        /// handler throws back through Invoke, are logged and not rethrown.
        /// </summary>
        public void DeviceAdded(List<String> usbDevicePaths)
        {
            Action<List<String>> action;
            try
            {
                action = InvokeDeviceAdded;
                if (_window != null) _window.Invoke(action, usbDevicePaths);
            }
            catch (Exception ex)
            {
                Logger.Write("Error on DeviceAdded: " + ex.Message);
            }
        }

        /// <summary>
        /// Same marshalling and logging as DeviceAdded, for removed devices.
        /// </summary>
        public void DeviceRemoved(List<String> usbDevicePaths)
        {
            Action<List<String>> action;
            try
            {
                action = InvokeDeviceRemoved;
                if (_window != null) _window.Invoke(action, usbDevicePaths);
            }
            catch (Exception ex)
            {
                Logger.Write("Error on DeviceRemoved: " + ex.Message);
            }
        }

        /// <summary>
        /// Same lock-free add and remove as PropertyChanged; Start's fault continuation raises it
        /// with the worker task's inner exception.
        /// </summary>
        public event ChangedHandler<Exception> ExceptionFromWorkerThread
        {
            add
            {
                ChangedHandler<Exception> originalHandler;
                ChangedHandler<Exception> currentHandler = _exceptionFromWorkerThreadChanged;
                do
                {
                    originalHandler = currentHandler;
                    var newHandler = (ChangedHandler<Exception>)Delegate.Combine(originalHandler, value);
                    currentHandler = Interlocked.CompareExchange(ref _exceptionFromWorkerThreadChanged, newHandler, originalHandler);
                } while (!ReferenceEquals(currentHandler, originalHandler));
            }
            remove
            {
                ChangedHandler<Exception> originalHandler;
                ChangedHandler<Exception> currentHandler = _exceptionFromWorkerThreadChanged;
                do
                {
                    originalHandler = currentHandler;
                    var newHandler = (ChangedHandler<Exception>)Delegate.Remove(originalHandler, value);
                    currentHandler = Interlocked.CompareExchange(ref _exceptionFromWorkerThreadChanged, newHandler, originalHandler);
                } while (!ReferenceEquals(currentHandler, originalHandler));
            }
        } 

        #endregion


        #region ISoftphoneIntegrationPart - Properties

        /// <summary>
        /// Read from this assembly's metadata on every access.
        /// </summary>
        public Version Version { get { return Assembly.GetExecutingAssembly().GetName().Version; } }

        public bool IsLyncSoftphone { get { return true; } }

        public bool IsSdkSoftphone { get { return false; } }

        public int GnpPreferredSoftphoneId { get { return 0; } }

        public Guid Id { get { return SOFTPHONE_ID; } }

        /// <summary>
        /// Also used as a folder name in the settings file path, so renaming the class or its
        /// namespace moves where settings are stored.
        /// </summary>
        public String Name { get { return GetType().FullName; } }


        public String SoftphoneName { get { return SOFTPHONE_NAME; } }

        public bool IsSetPresenceSupported { get { return true; } }

        public bool IsStarted { get { return _isStarted; } }

        private void SetIsStarted(bool value)
        {
            _isStarted = value;
        }

        public bool IsCallControlDeviceSupported { get { return true; } }

        public String CallControlDevice { get { return MyStatics.NO_DEVICE; } }

        public bool IsAudioInputDeviceSupported { get { return true; } }

        public string AudioInputDevice { get { return MyStatics.NO_DEVICE; } }

        public bool IsAudioOutputDeviceSupported { get { return true; } }

        public String AudioOutputDevice { get { return MyStatics.NO_DEVICE; } }

        public Guid SoftphoneInFocus
        {
            get { return _currentlyFocusedSoftphonePartId; }
            // Any id other than Id, including Guid.Empty, means this part lost focus. The result
            // goes to the form on every assignment, even when it is unchanged, but only once Start
            // has created the form.
            set
            {
                _currentlyFocusedSoftphonePartId = value;
                _softphoneInFocus = Id.Equals(_currentlyFocusedSoftphonePartId);
                if (_softphoneInFocus)
                    Logger.Write("Lync part got focus.");
                if (_window != null) _window.NotifyFocusChanged(_softphoneInFocus);
            }
        }

        public IntegrationState CurrentIntegrationState { get { return _currentIntegrationState; } }

        private void SetCurrentIntegrationState(IntegrationState value)
        {
            _currentIntegrationState = value;
        }

        public bool IsSoftphoneInstalled { get { return _isSoftphoneInstalled; } }

        private void SetIsSoftphoneInstalled(bool value)
        {
            _isSoftphoneInstalled = value;
        }

        /// <summary>
        /// Opens each key in turn and returns true at the first that exists: three LocalMachine
        /// install roots, then the click-to-run configuration under LocalMachine and then under
        /// CurrentUser. Any exception, such as a denied registry read, is logged and counted as not
        /// installed.
        /// </summary>
        private static bool CheckIfLyncIsInstalled()
        {
            try
            {
                const string registryPath32 = @"SOFTWARE\Microsoft\Office\15.0\Common\InstallRoot";
                const string registryPath32Next = @"%SECOND_INSTALL_ROOT_PATH%";
                // Wow6432Node holds the 32-bit registry view of LocalMachine on 64-bit Windows.
                const string registryPath64 = @"SOFTWARE\Wow6432Node\Microsoft\Office\15.0\Common\InstallRoot";
                const string registryPathClickToRun = @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration";

                using (var item32 = Registry.LocalMachine.OpenSubKey(registryPath32))
                {
                    if (item32 != null)
                    {
                        Logger.Write("CheckIfLyncIsInstalled(): 32 bit Lync was  found.");
                        item32.Close();
                        return true;
                    }
                }
                using (var item32Next = Registry.LocalMachine.OpenSubKey(registryPath32Next))
                {
                    if (item32Next != null)
                    {
                        Logger.Write("CheckIfLyncIsInstalled(): 32 bit Lync was  found.");
                        item32Next.Close();
                        return true;
                    }
                }
                using (var item64 = Registry.LocalMachine.OpenSubKey(registryPath64))
                {
                    if (item64 != null)
                    {
                        Logger.Write("CheckIfLyncIsInstalled(): 64 bit Lync was  found.");
                        item64.Close();
                        return true;
                    }
                }
                using (var item = Registry.LocalMachine.OpenSubKey(registryPathClickToRun))
                {
                    if (item != null)
                    {
                        Logger.Write("CheckIfLyncIsInstalled(): Click To Run Lync was  found.");
                        item.Close();
                        return true;
                    }
                }
                using (var item = Registry.CurrentUser.OpenSubKey(registryPathClickToRun))
                {
                    if (item != null)
                    {
                        Logger.Write("CheckIfLyncIsInstalled(): Click To Run Lync was  found.");
                        item.Close();
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write(string.Format("CheckIfLyncIsInstalled(): An exception was caught: {0}. Lync was not found.", e.Message));
                return false;
            }
            Logger.Write("CheckIfLyncIsInstalled(): No Lync installation found. Lync integration is not available.");
            return false;
        }

        public bool SetPresenceEnabled
        {
            get { return _setPresenceEnabled; }
            // Writes straight through to SettingsStore. The getter returns only the field, which
            // starts false whatever the store holds.
            set
            {
                _setPresenceEnabled = value;
                SettingsStore.GetInstance().SetPresenceChangeEnabled(_setPresenceEnabled);
            }
        }

        #endregion


        #region ISoftphoneIntegrationPart - Methods

        /// <summary>
        /// Returns at once if already started; a second call after a fault or Stop builds a new
        /// form and thread.
        /// </summary>
        public void Start()
        {
            if (IsStarted)
                return;

            Logger.Write("Start()  Starting intergration");
            // Starts unsignaled and is handed to the form before its loop starts, so the WaitOne
            // below blocks until it is set or the wait times out.
            var backgroundThreadWasStartedOk = new AutoResetEvent(false);
            var task = Task.Factory.StartNew(
                () =>
                {
                    try
                        {
                        Logger.Write("Start() in Task: Soundfiles Copied");
                        // OwnerIntegration links the manager back to this part before the form
                        // that wraps it is built.
                        var lIM = new LyncIntegrationManager {OwnerIntegration = this };
                            _window = new HiddenForm(lIM);
                            System.Windows.Forms.Application.DoEvents();
                            _window.BackgroundThreadWasStartedOk = backgroundThreadWasStartedOk;

                            StartWindow(_window);
                            // Application.Run makes this pool thread the form's UI thread and
                            // blocks until ExitWindow calls ExitThread or the form closes, after
                            // which the task completes normally.
                            Application.Run(_window);
                        }
                        catch (Exception e)
                        {
                            Logger.Write("Exception thrown on background thread: "+e.Message);
                            // Rethrowing faults the task, and only a faulted task triggers the
                            // OnlyOnFaulted continuation below.
                            throw e;
                        }
                });

                // On fault: sets the "unable to start" state with a notification, clears IsStarted
                // and passes the first inner exception of the task's AggregateException to
                // subscribers.
                task.ContinueWith((t) => 
                    {
                        UpdateIntegrationState(new IntegrationState(false, String.Format(CultureInfo.CurrentCulture, Labels.UNABLE_TO_START_SOFTPHONE, SoftphoneName)));
                        SetIsStarted(false);

                        if (t.Exception != null)
                        {
                            Logger.Write("Exception thrown in task: " +t.Exception.InnerException.Message);
                            if (_exceptionFromWorkerThreadChanged != null)
                                _exceptionFromWorkerThreadChanged(this, t.Exception.InnerException);
                        }
                    }, 
                    TaskContinuationOptions.OnlyOnFaulted
                );

                // Waits at most 10000 ms; the result is not checked, so IsStarted becomes true
                // after either the signal or the timeout, unless the task has already faulted.
                backgroundThreadWasStartedOk.WaitOne(10000);
                Logger.Write("Start() out of Task");
                SetIsStarted(true);
                if (task.IsFaulted)
                    SetIsStarted(false);
        
        }

        /// <summary>
        /// Hides the form: a fixed tool window kept off the taskbar, placed far off-screen at 1x1
        /// pixel and fully transparent.
        /// </summary>
        private void StartWindow(Form f)
        {
            f.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            f.ShowInTaskbar = false;
            f.StartPosition = FormStartPosition.Manual;
            f.Location = new Point(-100000, -100000);
            f.Opacity = 0;
            f.Size = new Size(1, 1);
        }


        public void Stop()
        {
            if (!IsStarted)
                return;

            Logger.Write("Stop()  Stop intergration");
            // Invoke runs ExitWindow on the form's own thread and waits for it, so ExitThread ends
            // that thread's loop before Stop goes on.
            var window = _window;
            if (window != null && window.IsHandleCreated)
                window.Invoke(new Action(ExitWindow));

            Logger.Write("Stop() ExitWindow returned from task");
            SetIsStarted(false);
        }

        #endregion


        #region INotifyPropertyChanged Members

        /// <summary>
        /// Handlers run at once on the calling thread, which for the fault continuation is a
        /// thread-pool thread.
        /// </summary>
        internal void OnPropertyChanged(string prop)
        {
            if (_propertyChanged != null) { _propertyChanged(this, new PropertyChangedEventArgs(prop)); }
        }

        #endregion


        #region ISoftphoneSettings - Properties

        /// <summary>
        /// Write-only: the value is not kept, only joined with Name into the settings file path.
        /// </summary>
        public string DataFolderPath
        {
            set
            {
                SettingsStore.GetInstance().SetSettingsFilePath(String.Format(CultureInfo.CurrentCulture, "{0}/{1}/SoftphoneSettings.xml", value, Name));
            }
        }

        /// <summary>
        /// Rebuilt on every read from the stored value, so it shows ChangeSetting writes at once;
        /// it holds one group with one bool setting.
        /// </summary>
        public ReadOnlyCollection<SettingsGroup> Settings
        {
            get
            {
                var setPresenceEnabledValue = new BoolSettingValue(SettingsStore.GetInstance().ReadSettingValue());
                var setPresenceEnabledSetting = new Setting(_setPresenceEnabledSettingId, Labels.SET_PRESENCE_ENABLED_HEADLINE, Labels.SET_PRESENCE_ENABLED_TOOLTIP, true, false, false, setPresenceEnabledValue);
                var generalSettings = new SettingsGroup(_settingsGroupId, SOFTPHONE_NAME, SOFTPHONE_NAME, true, new List<Setting> { setPresenceEnabledSetting });

                var allSettings = new List<SettingsGroup> { generalSettings };
                return new ReadOnlyCollection<SettingsGroup>(allSettings);
            }
        }

        /// <summary>
        /// Unknown ids are ignored. For the presence id, a non-bool value is not written, yet
        /// Settings is still raised in both cases.
        /// </summary>
        public void ChangeSetting(Guid settingId, IBaseSettingValue newValue)
        {
            if (settingId == _setPresenceEnabledSettingId)
            {
                var castedSetting = newValue as BoolSettingValue;
                if (castedSetting != null) {
                    Logger.Write(String.Format(CultureInfo.CurrentCulture, "ChangeSetting() {0} was set to {1}.", Labels.SET_PRESENCE_ENABLED_HEADLINE, castedSetting.Value));
                    SettingsStore.GetInstance().WriteSettingValue(castedSetting.Value);
                }
                OnPropertyChanged("Settings");
            }
        }

        public void Invoke(Guid id)
        {
        }

        #endregion

        /// <summary>
        /// Reached only through DeviceAdded's Invoke, so it runs on the form's thread.
        /// </summary>
        private void InvokeDeviceAdded(List<string> usbDevicePaths)
        {
            _window.NotifyDevicesAdded(usbDevicePaths);
        }

        private void InvokeDeviceRemoved(List<string> usbDevicePaths)
        {
            _window.NotifyDevicesRemoved(usbDevicePaths);
        }

        /// <summary>
        /// Runs on the form's thread. The form is told to exit and _window is cleared first, so
        /// later device and focus calls are skipped; then ExitThread stops the loop that
        /// Application.Run started on this thread.
        /// </summary>
        private void ExitWindow()
        {
            Logger.Write("ISV part ExitWindow()");
            _window.ExitApplication();
            _window = null;
            Logger.Write("ISV part Exit()");
            Application.ExitThread();
        }
    }
}
