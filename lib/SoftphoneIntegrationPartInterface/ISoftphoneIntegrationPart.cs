/*
 * Declares what a softphone integration must expose: its identity and softphone flags, presence
 * and focus, the devices it uses for call control and audio, start and stop, and the arrival and
 * removal of devices by USB path. ChangedHandler passes the sending part along with a value, and
 * IntegrationState pairs a connected flag with text for the user, compared by value.
 */
using System;
using System.Collections.Generic;

namespace SoftphoneIntegrationPartInterface
{
    /// <summary>
    /// The sender is the part itself, so one handler can serve several parts;
    /// ExceptionFromWorkerThread uses it with T as Exception.
    /// </summary>
    public delegate void ChangedHandler<T>(ISoftphoneIntegrationPart sender, T value);

    /// <summary>
    /// The MEF contract of a softphone integration. Parts also implement INotifyPropertyChanged,
    /// raising the names of the properties below.
    /// </summary>
    public interface ISoftphoneIntegrationPart
    {
        event ChangedHandler<Exception> ExceptionFromWorkerThread;

        Guid Id { get; }
        string Name { get; }
        Version Version { get; }
        string SoftphoneName { get; }
        bool IsSoftphoneInstalled { get; }
        bool IsStarted { get; }
        bool IsLyncSoftphone { get; }
        bool IsSdkSoftphone { get; }
        int GnpPreferredSoftphoneId { get; }
        bool IsSetPresenceSupported { get; }
        bool SetPresenceEnabled { get; set; }
        Guid SoftphoneInFocus { get; set; }
        IntegrationState CurrentIntegrationState { get; }
        bool IsCallControlDeviceSupported { get; }
        string CallControlDevice { get; }
        bool IsAudioInputDeviceSupported { get; }
        string AudioInputDevice { get; }
        bool IsAudioOutputDeviceSupported { get; }
        string AudioOutputDevice { get; }

        void Start();
        void Stop();
        void DeviceAdded(List<string> usbDevicePaths);
        void DeviceRemoved(List<string> usbDevicePaths);
    }

    /// <summary>Whether a softphone integration is connected, with a text for the user. Compared by value.</summary>
    public class IntegrationState
    {
        /// <summary>
        /// The setters are private, so a state is fixed once made, and a changed state means a new
        /// instance.
        /// </summary>
        public IntegrationState(bool connected, string information)
        {
            Connected = connected;
            Information = information;
        }

        public bool Connected { get; private set; }
        public string Information { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as IntegrationState;
            // string.Equals treats two null texts as equal, but a null text and an empty one as
            // different.
            return other != null && Connected == other.Connected && string.Equals(Information, other.Information);
        }

        public override int GetHashCode()
        {
            return Connected.GetHashCode() ^ (Information ?? string.Empty).GetHashCode();
        }
    }
}
