/*
 * Connect blocks its thread. It makes the API object with the seven handlers, then calls
 * Initialize about once a second until Disconnect sets the event. Once connected it only waits,
 * and when a sign-out clears connected, the loop tries again. The flag connected is guarded by a
 * lock on the disconnect event, which Connect, Disconnect and the sign-out handler share. The
 * client's uint call ids become strings for the call manager; requests go back through the API,
 * and a refusal is logged.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace BroadSoftIntegration_Part
{
    /// <summary>
    /// The softphone client, reached through its native API (BroadSoft_InterfaceApi). Connect keeps
    /// trying to register with the client until it is running with a user signed in, then passes the
    /// client's call events to the call manager until Disconnect; a sign-out starts the trying again.
    /// The call manager's requests go to the client as API calls.
    /// </summary>
    public class SoftphoneAdaptor : ISoftphone
    {
        /// <summary>
        /// The wait between tries; a Disconnect ends the wait at once, because WaitOne returns true
        /// as soon as the event is set.
        /// </summary>
        private const int ConnectRetryMilliseconds = 1000;
        /// <summary>
        /// The machine's native list; UninstallKey32 is its 32-bit view, and the user's list is
        /// read only through this key.
        /// </summary>
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string UninstallKey32 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

        private readonly UpdateStatusMessageDelegate updateStatus;
        private readonly UpdateCallControlDelegate updateCallControl;
        private readonly UpdateAudioInputDelegate updateAudioInput;
        /// <summary>
        /// A manual reset event stays set until the next Connect resets it.
        /// </summary>
        private readonly ManualResetEvent disconnect = new ManualResetEvent(false);
        private BroadSoft_InterfaceApi api;
        private bool connected;

        public SoftphoneAdaptor(UpdateStatusMessageDelegate updateStatus, UpdateCallControlDelegate updateCallControl, UpdateAudioInputDelegate updateAudioInput, ICallManager callManager)
        {
            this.updateStatus = updateStatus;
            this.updateCallControl = updateCallControl;
            this.updateAudioInput = updateAudioInput;
            CallManager = callManager;
        }

        public static string SoftphoneName
        {
            get { return SoftphoneIntegrationPart.SOFTPHONE_NAME; }
        }

        /// <summary>Whether Windows lists the softphone among the installed programs, for the machine or the user.</summary>
        public static bool IsSoftphoneInstalled()
        {
            try
            {
                // Keys that do not exist open as null and are skipped.
                return new[] { Registry.LocalMachine.OpenSubKey(UninstallKey), Registry.LocalMachine.OpenSubKey(UninstallKey32), Registry.CurrentUser.OpenSubKey(UninstallKey) }
                    .Where(key => key != null)
                    .Any(key => key.GetSubKeyNames().Any(name => IsSoftphone(key, name)));
            }
            catch (Exception e)
            {
                Log.Write("Unable to read the installed programs", e);
                return false;
            }
        }

        public ICallManager CallManager { get; set; }

        public void Connect()
        {
            // Reset, so that a Connect after a Disconnect runs the loop again.
            disconnect.Reset();
            api = new BroadSoft_InterfaceApi(OnIncomingCall, OnOutgoingCall, OnCallOngoing, OnCallOnHold, OnCallEnded, OnAppMuted, OnAppSignOut);
            // Each pass tries only while not connected; WaitOne false after the timeout loops
            // again, and true after Disconnect ends the loop.
            do
            {
                lock (disconnect)
                {
                    if (!connected)
                    {
                        connected = api.Initialize();
                        Log.Write(connected ? "Connected to " + SoftphoneName : SoftphoneName + " is not running");
                        // While the client is not reached, NOTCONNECTED is reported on every try,
                        // about once a second.
                        updateStatus(connected ? SoftphoneIntegrationPart.CONNECTED : SoftphoneIntegrationPart.NOTCONNECTED);
                    }
                }
            }
            while (!disconnect.WaitOne(ConnectRetryMilliseconds));
        }

        public void Disconnect()
        {
            // Set before taking the lock, so the loop stops; the lock then waits for any
            // Initialize that is under way.
            disconnect.Set();
            lock (disconnect)
            {
                if (connected)
                {
                    api.Uninitialize(true);
                    connected = false;
                }
            }
        }

        public void AcceptCall(string callId)
        {
            // The call id is not passed on; the API call takes no id.
            Request("answer", api.AnswerCall());
        }

        public void EndCall(string callId)
        {
            Request("hang up", api.HangupCall());
        }

        public void RejectCall(string callId)
        {
            Request("reject", api.HangupCall());
        }

        public void SetCallOnHold(string callId)
        {
            // The ids are uint values made into strings by the handlers below, so they parse back;
            // a non-numeric id throws FormatException, which CallManager's Change logs.
            Request("hold", api.HoldCall(uint.Parse(callId)));
        }

        public void ResumeHeldCall(string callId)
        {
            Request("resume", api.UnHoldCall(uint.Parse(callId)));
        }

        public void SetMicrophoneMute(bool muted)
        {
            Request("mute", api.SetBroadSoftMute(muted));
        }

        /// <summary>Sends the digits as tones in the open call: the client's API has no dialling.</summary>
        public void Dial(string number)
        {
            // Each character is sent as its own tone: "12#" sends three.
            foreach (var digit in number)
            {
                api.RequestSendDTMF(digit);
            }
        }

        public void BringInFocus()
        {
            api.SetFocus();
        }

        public void CallControlDeviceChanged(string usbDevicePath, string device)
        {
            updateCallControl(usbDevicePath, device);
        }

        public void AudioDeviceChanged(string name)
        {
            updateAudioInput(name);
        }

        /// <summary>The client's API does not choose its audio device.</summary>
        public void SetActiveDeviceOnSoftphone(string deviced)
        {
        }

        /// <summary>Presence is not set in this softphone (the part's IsSetPresenceSupported is false).</summary>
        public void UpdatePresence(bool inActiveCall)
        {
        }

        public void UpdatePresenceBasedOnSoftphoneAvailability()
        {
        }

        public void UpdatePresenceForIdleBusy(bool idleBusy)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose(bool disposing)
        {
            if (disposing && api != null)
            {
                // Setting api to null makes a second Dispose do nothing.
                api.Dispose();
                api = null;
            }
        }

        private void OnIncomingCall(uint callId, string callerId)
        {
            CallManager.FromSoftphoneIncomingCall(callId.ToString(), callerId);
        }

        private void OnOutgoingCall(uint callId, string callerId)
        {
            CallManager.FromSoftphoneOutgoingCall(callId.ToString(), callerId);
        }

        /// <summary>The client says a call is ongoing both when it opens and when it is taken off hold.</summary>
        private void OnCallOngoing(uint callId)
        {
            // Decided by the call manager's state: only a call it has as OnLocalHold is a resume,
            // and any other call is reported as in progress; both paths end in the same Open.
            var call = CallManager.Calls.FindCall(callId.ToString());
            if (call != null && call.CallState == CallState.OnLocalHold)
            {
                CallManager.FromSoftphoneCallResumed(callId.ToString());
                return;
            }
            CallManager.FromSoftphoneCallInProgress(callId.ToString());
        }

        private void OnCallOnHold(uint callId)
        {
            CallManager.FromSoftphoneCallOnHold(callId.ToString());
        }

        private void OnCallEnded(uint callId)
        {
            CallManager.FromSoftphoneCallEnded(callId.ToString());
        }

        private void OnAppMuted(bool muted)
        {
            CallManager.FromSoftphoneMicrophoneMute(muted);
        }

        private void OnAppSignOut()
        {
            // The same lock as Connect, so Uninitialize cannot run during a try; once connected is
            // false, the Connect loop tries again.
            lock (disconnect)
            {
                if (connected)
                {
                    api.Uninitialize(true);
                    connected = false;
                }
            }
            // Ends every call and clears mute, outside the lock.
            CallManager.FromSoftphoneSignOut();
            updateStatus(SoftphoneIntegrationPart.NOTCONNECTED);
        }

        private static void Request(string what, bool done)
        {
            // Only failures are logged.
            if (!done)
            {
                Log.Write(SoftphoneName + " did not " + what);
            }
        }

        private static bool IsSoftphone(RegistryKey uninstall, string name)
        {
            using (var program = uninstall.OpenSubKey(name))
            {
                var displayName = program == null ? null : program.GetValue("DisplayName") as string;
                // A case-insensitive prefix match, so a display name that begins with the
                // softphone's name followed by more text counts.
                return displayName != null && displayName.StartsWith(SoftphoneName, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
