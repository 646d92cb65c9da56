/*
 * Bridges a desktop softphone to a host application through three collaborators: a call manager, a
 * headset provider built on it, and a softphone adaptor that reports back through three callbacks.
 * The adaptor's status, call-control-device and audio-input-device callbacks update local state
 * and raise PropertyChanged so the host can observe them. Start runs the adaptor's Connect on a
 * long-running task and returns once that task has begun. If that task faults, StopOnError marks
 * the part disconnected and passes the exception to the host. Stop disposes the collaborators in a
 * fixed order and ends the calling thread's message loop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SoftphoneIntegrationPartInterface;


namespace BroadSoftIntegration_Part
{
    /// <summary>
    /// The MEF export is what lets the host discover this class as an ISoftphoneIntegrationPart.
    /// </summary>
    [Export(typeof(ISoftphoneIntegrationPart))]
    public class SoftphoneIntegrationPart : ISoftphoneIntegrationPart, INotifyPropertyChanged
    {
        public const String SOFTPHONE_NAME = "BroadSoft UC One";

        /// <summary>
        /// This is the identity that Id returns and that SoftphoneInFocus compares against.
        /// </summary>
        static readonly Guid Guid = new Guid("3FCD3D53-9B77-457D-A850-1A24AED045C9");
        
        /// <summary>
        /// The {0} placeholder takes the softphone name, for example "Make sure BroadSoft UC One is
        /// running and you are logged in".
        /// </summary>
        public const String NOTCONNECTED = "Make sure {0} is running and you are logged in";
        public const String CONNECTED = "Connected";

        private ISoftphone _softphoneAdaptor;
        private ICallManager _callManager;
        private IHeadsetProvider _headsetProvider;
        /// <summary>
        /// Caches whether the last SoftphoneInFocus value matched Id, so the comparison is done
        /// once per assignment.
        /// </summary>
        private bool isSoftphoneInFocus;

        public SoftphoneIntegrationPart()
        {
            // Empty can never equal the fixed Id, so the part starts out of focus until the host
            // assigns a value.
            _softphoneInFocus = Guid.Empty;

            //Set as not connected when starting up
            UpdateIntegrationState(new IntegrationState(false, string.Format(NOTCONNECTED, SoftphoneAdaptor.SoftphoneName)));

            //Get whether Broadsoft UC is installed
            SetIsSoftphoneInstalled(SoftphoneAdaptor.IsSoftphoneInstalled());

            // The call manager is created first because the headset provider and the adaptor both
            // take it as a constructor argument.
            _callManager = new CallManager();
            _headsetProvider = new HeadsetProvider(_callManager);
            _softphoneAdaptor = new SoftphoneAdaptor(UpdateStatusMessage, UpdateCallControlDevice, UpdateAudioInputDevice, _callManager);
            // The back-reference is set only after the adaptor exists, which closes the loop
            // between call manager and adaptor.
            _callManager.Softphone = _softphoneAdaptor;
        }
        
        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        /// <summary>
        /// Maps adaptor status text to a state. CONNECTED gives a connected state with an empty
        /// message. The raw, unformatted NOTCONNECTED template gives the formatted message with the
        /// softphone name. Any other text becomes a disconnected state that carries that text. A
        /// null message throws inside the try and is only logged.
        /// </summary>
        private void UpdateStatusMessage(string statusMessage)
        {
            try
            {
                if (statusMessage.Equals(CONNECTED))
                {
                    UpdateIntegrationState(new IntegrationState(true, string.Empty));
                }
                else if (statusMessage.Equals(NOTCONNECTED))
                {
                    UpdateIntegrationState(new IntegrationState(false, string.Format(NOTCONNECTED, SoftphoneName)));
                }
                else
                {
                    UpdateIntegrationState(new IntegrationState(false, statusMessage));
                }
            }
            catch (Exception e)
            {
                Log.Write("Error setting the status message",e);
            }
        }

        /// <summary>
        /// Equality suppresses duplicate notifications, so repeated identical statuses raise no
        /// events. On the very first call the current state is null, so the state is always stored.
        /// </summary>
        internal void UpdateIntegrationState(IntegrationState integrationState)
        {
            if (CurrentIntegrationState != null && CurrentIntegrationState.Equals(integrationState))
                return;

            SetIntegrationState(integrationState);
            NotifyPropertyChanged("CurrentIntegrationState");
        }

        /// <summary>
        /// Unlike UpdateIntegrationState, this notifies on every call, even when the device value
        /// is unchanged.
        /// </summary>
        internal void UpdateCallControlDevice(string name, string currentCallControlDevice)
        {
            Log.Write(string.Format("SoftphoneIntegrationPart.UpdateCallControlDevice({0})", currentCallControlDevice));
            CallControlDevice = currentCallControlDevice;
            NotifyPropertyChanged("CallControlDevice");
        }

        internal void UpdateAudioInputDevice(string currentAudioInputDevice)
        {
            Log.Write(string.Format("SoftphoneIntegrationPart.UpdateAudioInputDevice({0})", currentAudioInputDevice));
            AudioInputDevice = currentAudioInputDevice;
            NotifyPropertyChanged("AudioInputDevice");
        }

        /// <summary>
        /// Exceptions from the headset provider are logged and not rethrown, so device events never
        /// propagate failures to the host.
        /// </summary>
        public void DeviceAdded(List<string> usbDevicePaths)
        {
            try
            {
                Log.Write(string.Format("SoftphoneIntegrationPart.DeviceAdded({0})", usbDevicePaths));
                _headsetProvider.DeviceAdded(usbDevicePaths);
            }
            catch (Exception e)
            {
                Log.Write("DeviceAdded error",e);
            }
        }

        public void DeviceRemoved(List<string> usbDevicePaths)
        {
            try
            {
                Log.Write(string.Format("SoftphoneIntegrationPart.DeviceRemoved({0})", usbDevicePaths));
                _headsetProvider.DeviceRemoved(usbDevicePaths);
            }
            catch (Exception e)
            {
                Log.Write("DeviceRemoved error",e);
            }
        }

        /// <summary>
        /// This event should be fired from a worker thread when an exception occurs on that thread.
        /// The Jabra Host Application will then shutdown all threads and re-start the integration.   
        /// </summary>
        public event ChangedHandler<Exception> ExceptionFromWorkerThread;


        /// <summary>
        /// Version number from the plugin assembly
        /// </summary>
        public Version Version { get { return Assembly.GetExecutingAssembly().GetName().Version; } }

        /// <summary>
        /// True if the softphone is Lync. Used by VoiceNotification plugin 
        /// </summary>
        public bool IsLyncSoftphone { get { return false; } }

        /// <summary>
        /// True if the softphone can be used for calls. Used by Call Instructions plugin. It is possible to use a
        /// softphone and not need its call capabilities
        /// </summary>
        public bool IsSdkSoftphone { get { return false; } }


        /// <summary>
        /// The preferred softphone used in the GN.Preferred.Softphone.ID reporting tag and
        /// on connect call
        /// </summary>
        public int GnpPreferredSoftphoneId { get { return (int)SOFTPHONE_ID.BROADSOFTUCONE; } }
        /// <summary>
        /// Returns the static guid, so every instance reports the same identity.
        /// </summary>
        public Guid Id  {get { return Guid; } }

        public string Name {
            get
            {
                return "BroadSoftIntegrationPart";
            }
        }

        public string SoftphoneName
        {
            get
            {
                // Reads a static member of the adaptor, which is why the constructor can use the
                // name before any adaptor instance exists.
                return SoftphoneAdaptor.SoftphoneName;
            }
        }

        /// <summary>
        /// Presence, call-control, audio-input and audio-output selection are all reported as
        /// unsupported.
        /// </summary>
        public bool IsSetPresenceSupported { get { return false; } }

        private bool _isStarted;
        public bool IsStarted
        {
            get
            {     
                return _isStarted;
            }
        }

        private void SetIsStarted(bool bStarted)
        {
            _isStarted = bStarted; 
        }

        public bool IsCallControlDeviceSupported
        {
            get{ return false;}
        }

        /// <summary>
        /// The setter stores silently; change notification happens only through
        /// UpdateCallControlDevice.
        /// </summary>
        private String _callControlDevice;
        public string CallControlDevice
        {
            get{ return _callControlDevice;}
            set { _callControlDevice = value; }
        }

        public bool IsAudioInputDeviceSupported { get { return false; } }

        private String _audioInputDevice;
        public string AudioInputDevice
        {
            get{ return _audioInputDevice;}
            set { _audioInputDevice = value; }
        }

        public bool IsAudioOutputDeviceSupported { get { return false; } }

        private String _audioOutputDevice;
        public string AudioOutputDevice
        {
            get{ return _audioOutputDevice;}
            set { _audioOutputDevice = value; }
        }

        private Guid _softphoneInFocus;
        /// <summary>
        /// The host assigns the focused softphone's guid here. Only a value equal to Id marks this
        /// part in focus, and the result is forwarded to the headset provider.
        /// </summary>
        public Guid SoftphoneInFocus
        {
            get
            {
                return _softphoneInFocus;
            }
            set
            {
                _softphoneInFocus = value;
                isSoftphoneInFocus = Id.Equals(_softphoneInFocus);
                if (isSoftphoneInFocus)
                {
                    Log.Write("This softphone is in focus");
                }
                // Stop nulls the provider, so a focus change after stopping updates only the local
                // fields.
                if (_headsetProvider != null)
                {
                    _headsetProvider.IsInFocus = isSoftphoneInFocus;
                }
            }
        }

        /// <summary>
        /// Stays null only until the constructor sets the initial not-connected state.
        /// </summary>
        private IntegrationState _currentIntegrationState;
        public IntegrationState CurrentIntegrationState
        {
            get
            {
                return _currentIntegrationState;
            }
        }

        private void SetIntegrationState(IntegrationState integrationState)
        {
            this._currentIntegrationState = integrationState;
        }

        private bool _isSoftphoneInstalled;
        public bool IsSoftphoneInstalled
        {
            get { return _isSoftphoneInstalled; }
        }

        private void SetIsSoftphoneInstalled(bool value)
        {
            this._isSoftphoneInstalled = value;
        }

        /// <summary>
        /// Always reports false; assignments are ignored.
        /// </summary>
        public bool SetPresenceEnabled
        {
            get
            {
                return false;
            }
            set
            {
                // Not supported
            }
        }

        /// <summary>
        /// Repeated calls return at once while IsStarted is true.
        /// </summary>
        public void Start()
        {
            if (IsStarted)
            {
                return;
            }

            Log.Write("Starting integration part");
            // The event is signalled just before Connect runs, so Start waits for the task to
            // begin, not for Connect to finish.
            AutoResetEvent manualResetEvent = new AutoResetEvent(false);
            var task = Task.Factory.StartNew(() =>
            {
                // If the adaptor is null, for instance after Stop, the event is never set and
                // Start blocks for the full ten-second timeout.
                if (_softphoneAdaptor != null)
                {
                    manualResetEvent.Set();
                    _softphoneAdaptor.Connect();
                }
            }, TaskCreationOptions.LongRunning);

            // The continuation runs only when Connect throws, and it runs on a pool thread rather
            // than the caller's.
            task.ContinueWith(StopOnError, TaskContinuationOptions.OnlyOnFaulted);

            manualResetEvent.WaitOne(10000);

            Log.Write("Returning from start");
            // The part is marked started even if the wait timed out or Connect is still pending or
            // later fails.
            SetIsStarted(true);
        }

        /// <summary>
        /// Components are released in a fixed order: call manager, then headset provider, then the
        /// adaptor, which is disconnected before it is disposed. Each field is nulled so that a
        /// repeated Stop skips it.
        /// </summary>
        public void Stop()
        {
            if (!IsStarted)
            {
                return;
            }
            try
            {
                if (_callManager != null)
                {
                    _callManager.Dispose();
                    _callManager = null;
                }
                if (_headsetProvider != null)
                {
                    _headsetProvider.Dispose();
                    _headsetProvider = null;
                }
                if (_softphoneAdaptor != null)
                {
                    _softphoneAdaptor.Disconnect();
                    _softphoneAdaptor.Dispose();
                    _softphoneAdaptor = null;
                }                
            }
            catch (Exception e)
            {
                Log.Write("Error occurred when stopping",e);
            }
            finally
            {
                // Runs in finally, so the message loop is ended and IsStarted is cleared even when
                // disposal threw.
                Application.ExitThread();
                SetIsStarted(false);
                Log.Write("Stopped");
            }
        }

        internal void NotifyPropertyChanged(string property)
        {
            // The handler is copied into a local so that an unsubscribe between the null check and
            // the invocation cannot cause a null call.
            var propertyChanged = PropertyChanged;
            if (propertyChanged != null)
            {
                propertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        /// <summary>
        /// Clears IsStarted without disposing anything, so a later Start reuses the existing
        /// adaptor.
        /// </summary>
        private void StopOnError(Task task)
        {
            UpdateIntegrationState(new IntegrationState(false,string.Format(NOTCONNECTED, SoftphoneName)));
            SetIsStarted(false);

            if (task.Exception != null)
            {
                // The task wraps the failure in an AggregateException, so the inner exception is
                // what gets logged and passed to the host.
                Log.Write("Exception occurred - Stopping", task.Exception.InnerException);

                var exceptionFromWorkerThread = ExceptionFromWorkerThread;
                if (exceptionFromWorkerThread != null)
                {
                    exceptionFromWorkerThread(this, task.Exception.InnerException);
                }
            }
        }
    }
}
