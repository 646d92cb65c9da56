using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using SoftphoneIntegrationPartInterface;

namespace TestSoftphone_Part
{
    /// <summary>An installed softphone that integrates through the SDK, for the tests.</summary>
    [Export(typeof(ISoftphoneIntegrationPart))]
    public class TestSoftphonePart : ISoftphoneIntegrationPart, INotifyPropertyChanged
    {
        public event ChangedHandler<Exception> ExceptionFromWorkerThread;
        public event PropertyChangedEventHandler PropertyChanged;

        public Guid Id => new Guid("5E0B9C1D-6F2A-4C33-9A4B-0F1E2D3C4B5A");
        public string Name => "TestSoftphonePart";
        public Version Version => GetType().Assembly.GetName().Version;
        public string SoftphoneName => "Test softphone";
        public bool IsSoftphoneInstalled => true;
        public bool IsStarted { get; private set; }
        public bool IsLyncSoftphone => false;
        public bool IsSdkSoftphone => true;
        public int GnpPreferredSoftphoneId => 7;
        public bool IsSetPresenceSupported => false;
        public bool SetPresenceEnabled { get; set; }
        public Guid SoftphoneInFocus { get; set; }
        public IntegrationState CurrentIntegrationState => new IntegrationState(IsStarted, string.Empty);
        public bool IsCallControlDeviceSupported => false;
        public string CallControlDevice => null;
        public bool IsAudioInputDeviceSupported => false;
        public string AudioInputDevice => null;
        public bool IsAudioOutputDeviceSupported => false;
        public string AudioOutputDevice => null;

        public void Start()
        {
            IsStarted = true;
        }

        public void Stop()
        {
            IsStarted = false;
        }

        public void DeviceAdded(List<string> usbDevicePaths)
        {
        }

        public void DeviceRemoved(List<string> usbDevicePaths)
        {
        }
    }
}
