/*
 * Drives the softphone client by commands keyed by call id, such as accept, reject, end, hold and
 * resume, along with dialling, mute, device selection and presence updates.
 */
using System;

namespace BroadSoftIntegration_Part
{
    public interface ISoftphone : IDisposable
    {
        /// <summary>
        /// Settable, so softphone and call manager can hold references to each other, each matching
        /// the other's settable property.
        /// </summary>
        ICallManager CallManager { get; set; }

        void AcceptCall(string callId);
        void AudioDeviceChanged(string name);
        void BringInFocus();
        void CallControlDeviceChanged(string usbDevicePath, string device);
        void Connect();
        void Dial(string number);
        void Disconnect();
        void Dispose(bool disposing);
        void EndCall(string callId);
        void RejectCall(string callId);
        void ResumeHeldCall(string callId);
        void SetActiveDeviceOnSoftphone(string deviced);
        void SetCallOnHold(string callId);
        void SetMicrophoneMute(bool muted);
        /// <summary>
        /// Three presence updates exist: by active call, by idle or busy state, and by softphone
        /// availability.
        /// </summary>
        void UpdatePresence(bool inActiveCall);
        void UpdatePresenceBasedOnSoftphoneAvailability();
        void UpdatePresenceForIdleBusy(bool idleBusy);
    }
}
