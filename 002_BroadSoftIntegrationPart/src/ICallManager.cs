/*
 * Connects a telephony headset with a softphone by receiving events from both sides and holding
 * the shared call list. Methods whose names start with FromHeadset take headset input such as hook
 * switch, flash, mute and keypad presses. Methods whose names start with FromSoftphone take
 * call-lifecycle notifications keyed by call id. Headset and Softphone are settable, so the two
 * endpoints are attached after construction.
 */
using System;
using FenlarioTelephonyApi;

namespace BroadSoftIntegration_Part
{
    public interface ICallManager : IDisposable
    {
        ICalls Calls { get; }
        ITelephonyDevice Headset { get; set; }
        bool IsDeviceBusy { get; }
        bool IsDeviceIdleBusy { get; }
        bool SetPresenceEnabled { get; set; }
        ISoftphone Softphone { get; set; }
        /// <summary>
        /// Dispose pattern overload next to IDisposable.Dispose, where the flag tells whether
        /// managed resources should be released too.
        /// </summary>
        void Dispose ( bool disposing );
        void FromHeadsetFireAlarm ();
        void FromHeadsetFlash ();
        void FromHeadsetHookSwitch ( bool offHook );
        void FromHeadsetIdleBusyChanged ( bool idleBusy );
        void FromHeadsetLineBusyChanged ( bool lineBusy );
        void FromHeadsetMicrophoneMute ();
        void FromHeadsetPhoneKeyClear ( bool keyPressed );
        void FromHeadsetPhoneKeyNumber ( char key, bool keyPressed );
        void FromHeadsetRedial ();
        void FromHeadsetRejectCall ();
        void FromSoftphoneCallEnded ( string callId );
        void FromSoftphoneCallInProgress ( string callId );
        void FromSoftphoneCallOnHold ( string callId );
        void FromSoftphoneCallResumed ( string callId );
        /// <summary>
        /// The conference id defaults to null when the call is not part of a conference.
        /// </summary>
        void FromSoftphoneIncomingCall ( string callId, string callerId, string conferenceId = null );
        void FromSoftphoneMicrophoneMute ( bool mute );
        void FromSoftphoneOutgoingCall ( string callId, string callerId, string conferenceId = null );
        void FromSoftphoneSignOut ();
        void SetBusyLight ( bool state );
    }
}
