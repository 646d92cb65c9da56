using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FenlarioTelephonyApi;
using Microsoft.Lync.Model;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using SoftphoneIntegrationPartInterface;

namespace LyncIntegration
{
    /// <summary>
    /// Works on the hidden form's thread. It connects to the running UC client and reports the
    /// integration connected while a user is signed in. It opens the headsets the host hands over,
    /// and while one of them is in a call (off hook, or its line busy) and presence may change, the
    /// user shows as busy; afterwards the availability the user had comes back.
    /// </summary>
    internal class LyncIntegrationManager : IDeviceListener
    {
        private readonly object sync = new object();
        private readonly List<ITelephonyDevice> devices = new List<ITelephonyDevice>();
        private LyncClient client;
        private bool devicesEnabled = true;
        private ContactAvailability? availabilityBeforeCall;

        public LyncIntegration OwnerIntegration { get; set; }

        /// <summary>Connects to the client if it runs; called again until it does.</summary>
        public void Connect()
        {
            if (client != null)
                return;
            try
            {
                client = LyncClient.GetClient();
            }
            catch (ClientNotFoundException)
            {
                ReportState(ClientState.Invalid);
                return;
            }
            client.StateChanged += OnClientStateChanged;
            Logger.Write("LyncIntegrationManager: connected to the client");
            ReportState(client.State);
        }

        public void Disconnect()
        {
            if (client != null)
                client.StateChanged -= OnClientStateChanged;
            client = null;
        }

        public void SetDeviceEnabled(bool enabled)
        {
            devicesEnabled = enabled;
        }

        public void ResetDevices()
        {
            RemoveDevices(devices.Select(d => d.DevicePath).ToList());
        }

        public void AddDevices(List<string> devicePaths)
        {
            lock (sync)
            {
                foreach (var path in devicePaths.Where(p => !devices.Any(d => Same(d, p))))
                {
                    var device = TelephonyDevice.Open(path);
                    if (device == null)
                        continue;
                    device.HookSwitch += OnHeadsetInCall;
                    device.LineBusy += OnHeadsetInCall;
                    devices.Add(device);
                    SettingsStore.GetInstance().RegisterDevice(device);
                    Logger.Write("LyncIntegrationManager: headset added: " + device.Name);
                }
            }
        }

        /// <summary>A headset removed in a call ends the busy state it caused.</summary>
        public void RemoveDevices(List<string> devicePaths)
        {
            lock (sync)
            {
                foreach (var device in devices.Where(d => devicePaths.Any(p => Same(d, p))).ToList())
                {
                    device.HookSwitch -= OnHeadsetInCall;
                    device.LineBusy -= OnHeadsetInCall;
                    devices.Remove(device);
                    device.Dispose();
                    Logger.Write("LyncIntegrationManager: headset removed: " + device.Name);
                    OnHeadsetInCall(false);
                }
                SettingsStore.GetInstance().RegisterDevice(devices.LastOrDefault());
            }
        }

        private void OnClientStateChanged(object sender, ClientStateChangedEventArgs e)
        {
            if (e.NewState == ClientState.ShuttingDown || e.NewState == ClientState.Invalid)
                Disconnect();
            ReportState(e.NewState);
        }

        private void ReportState(ClientState state)
        {
            bool signedIn = state == ClientState.SignedIn;
            SettingsStore.GetInstance().WriteConnectedFlag(signedIn);
            OwnerIntegration.UpdateIntegrationState(signedIn
                ? new IntegrationState(true, string.Empty)
                : new IntegrationState(false, String.Format(CultureInfo.CurrentCulture, Labels.UNABLE_TO_START_SOFTPHONE, OwnerIntegration.SoftphoneName)));
        }

        private void OnHeadsetInCall(bool inCall)
        {
            lock (sync)
            {
                var store = SettingsStore.GetInstance();
                store.WriteStatusFlag(inCall);
                var signedIn = client != null && client.State == ClientState.SignedIn;
                if (inCall && availabilityBeforeCall == null && devicesEnabled && signedIn && store.IsPresenceChangeEnabled())
                {
                    availabilityBeforeCall = (ContactAvailability)(int)client.Self.Contact.GetContactInformation(ContactInformationType.Availability);
                    Publish(ContactAvailability.Busy);
                }
                else if (!inCall && availabilityBeforeCall != null)
                {
                    if (signedIn)
                        Publish(availabilityBeforeCall.Value);
                    availabilityBeforeCall = null;
                }
                store.WriteAvailabilityFlag(availabilityBeforeCall != null);
            }
        }

        private void Publish(ContactAvailability availability)
        {
            Logger.Write("LyncIntegrationManager: availability " + availability);
            var values = new Dictionary<PublishableContactInformationType, object> { { PublishableContactInformationType.Availability, availability } };
            client.Self.BeginPublishContactInformation(values, client.Self.EndPublishContactInformation, null);
        }

        private static bool Same(ITelephonyDevice device, string path)
        {
            return string.Equals(device.DevicePath, path, StringComparison.OrdinalIgnoreCase);
        }
    }
}
