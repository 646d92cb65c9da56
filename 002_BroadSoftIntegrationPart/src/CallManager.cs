/*
 * Every softphone report and headset button goes through Change, which runs the state change under
 * one lock, logs the calls and then redraws the headset and presence through ShowCalls. If a
 * change throws, the exception is logged and that redraw is skipped. The calls list lives in
 * Calls, while microphoneMuted and lineBusy are the only other state that ShowCalls reads. Key
 * presses, idle busy, fire alarm and SetBusyLight do not go through Change, so they are not
 * locked, logged or redrawn. Softphone must be set before headset buttons arrive, because their
 * requests call it directly.
 */
using System;
using FenlarioTelephonyApi;

namespace BroadSoftIntegration_Part
{
    /// <summary>
    /// The calls between the softphone and the headset. What the softphone reports sets the state of
    /// its calls; what the user does on the headset becomes a request to the softphone, and the call
    /// waits in a pending state until the softphone reports the outcome. After each change the
    /// headset shows the calls: it rings while a call rings and none is open, is off hook while a
    /// call is open or dialled, shows hold while calls are held and none is open, and mute while
    /// the microphone is muted in a call.
    /// </summary>
    public class CallManager : ICallManager
    {
        /// <summary>
        /// Guards headset and each change together with its redraw, so softphone reports and
        /// headset events from different threads do not interleave.
        /// </summary>
        private readonly object sync = new object();
        private readonly Calls calls = new Calls();
        private ITelephonyDevice headset;
        private bool microphoneMuted;
        /// <summary>
        /// Set from the headset's line busy event, and it makes IsDeviceBusy true even when there
        /// are no calls.
        /// </summary>
        private bool lineBusy;

        public ICalls Calls
        {
            get { return calls; }
        }

        public ITelephonyDevice Headset
        {
            get { return headset; }
            set
            {
                lock (sync)
                {
                    headset = value;
                    ShowCalls();
                }
            }
        }

        /// <summary>A call is open, or the headset's line is in use elsewhere.</summary>
        public bool IsDeviceBusy
        {
            // Held and ringing calls count as well: with lineBusy false and one call on hold,
            // NumberOfCalls is 1, so the device is busy.
            get { return lineBusy || calls.NumberOfCalls > 0; }
        }

        /// <summary>
        /// Written by the idle busy event outside the lock.
        /// </summary>
        public bool IsDeviceIdleBusy { get; private set; }
        public bool SetPresenceEnabled { get; set; }
        public ISoftphone Softphone { get; set; }

        public void FromSoftphoneIncomingCall(string callId, string callerId, string conferenceId = null)
        {
            // PlaceCall only changes the state of an id it already has, so a repeated report keeps
            // the first caller id.
            Change("incoming call " + callId, () => calls.PlaceCall(callId, CallState.IncomingRing, CallDirection.IncomingCall, callerId, conferenceId));
        }

        public void FromSoftphoneOutgoingCall(string callId, string callerId, string conferenceId = null)
        {
            Change("outgoing call " + callId, () => calls.PlaceCall(callId, CallState.OutgoingRing, CallDirection.OutgoingCall, callerId, conferenceId));
        }

        public void FromSoftphoneCallInProgress(string callId)
        {
            Change("call in progress " + callId, () => Open(callId));
        }

        public void FromSoftphoneCallResumed(string callId)
        {
            Change("call resumed " + callId, () => Open(callId));
        }

        public void FromSoftphoneCallOnHold(string callId)
        {
            // SetCallState ignores an unknown id, so a hold report for such a call only logs and
            // redraws.
            Change("call on hold " + callId, () => calls.SetCallState(callId, CallState.OnLocalHold));
        }

        public void FromSoftphoneCallEnded(string callId)
        {
            Change("call ended " + callId, () =>
            {
                calls.EndCall(callId);
                // The mute survives only while calls remain: if muted is true and the last call
                // ends, 0 > 0 is false and mute is cleared.
                microphoneMuted &= calls.NumberOfCalls > 0;
            });
        }

        public void FromSoftphoneMicrophoneMute(bool mute)
        {
            // Only records what the client reports; the headset's mute button asks the softphone,
            // and the lamp changes when the report comes back here.
            Change("microphone mute " + mute, () => microphoneMuted = mute);
        }

        public void FromSoftphoneSignOut()
        {
            Change("signed out", () =>
            {
                // AllCalls is a copy, so EndCall can remove entries while this loop runs.
                foreach (var call in calls.AllCalls)
                {
                    calls.EndCall(call.CallId);
                }
                microphoneMuted = false;
            });
        }

        /// <summary>Off hook takes the call that rings, holding the open one; on hook ends the open or dialled call.</summary>
        public void FromHeadsetHookSwitch(bool offHook)
        {
            Change("hook switch " + (offHook ? "off hook" : "on hook"), () =>
            {
                // FindCall returns the first match in arrival order, so with several open calls
                // only the oldest is handled.
                var open = calls.FindCall(CallState.InProgress);
                if (offHook)
                {
                    var ringing = calls.FindCall(CallState.IncomingRing);
                    if (ringing == null)
                    {
                        // Going off hook with nothing ringing changes no state, but Change still
                        // redraws the headset.
                        return;
                    }
                    if (open != null)
                    {
                        // The state is set before the request, so the call is already pending if
                        // the softphone's report arrives during the request.
                        calls.SetCallState(open.CallId, CallState.OnHoldPending);
                        Softphone.SetCallOnHold(open.CallId);
                        // ShowCalls counts this pending state as open, which keeps the headset off
                        // hook while the hold and the answer are under way.
                        calls.SetCallState(ringing.CallId, CallState.IncomingRingInProgressPending);
                    }
                    else
                    {
                        calls.SetCallState(ringing.CallId, CallState.InProgressPending);
                    }
                    Softphone.AcceptCall(ringing.CallId);
                    return;
                }
                // The open call is ended before a dialled one: with no open call and one
                // OutgoingRing call, that dialled call ends.
                var ending = open ?? calls.FindCall(CallState.OutgoingRing);
                if (ending != null)
                {
                    // The call stays in the list in FinishPending until the softphone reports that
                    // it ended.
                    calls.SetCallState(ending.CallId, CallState.FinishPending);
                    Softphone.EndCall(ending.CallId);
                }
            });
        }

        /// <summary>Flash holds the open call and resumes the next held one, either of them alone if there is no other.</summary>
        public void FromHeadsetFlash()
        {
            Change("flash", () =>
            {
                var open = calls.FindCall(CallState.InProgress);
                // Looked up before the open call changes state; the open call becomes
                // OnHoldPending, not OnLocalHold, so it is never the one resumed. With one open
                // call and none held, flash only holds; with none open and one held, it only
                // resumes.
                var held = calls.GetNextOnHoldCall();
                if (open != null)
                {
                    calls.SetCallState(open.CallId, CallState.OnHoldPending);
                    Softphone.SetCallOnHold(open.CallId);
                }
                if (held != null)
                {
                    calls.SetCallState(held.CallId, CallState.InProgressPending);
                    Softphone.ResumeHeldCall(held.CallId);
                }
            });
        }

        public void FromHeadsetRejectCall()
        {
            Change("reject", () =>
            {
                // Only the oldest ringing call is rejected.
                var ringing = calls.FindCall(CallState.IncomingRing);
                if (ringing != null)
                {
                    calls.SetCallState(ringing.CallId, CallState.FinishPending);
                    Softphone.RejectCall(ringing.CallId);
                }
            });
        }

        public void FromHeadsetMicrophoneMute()
        {
            Change("microphone mute button", () =>
            {
                // Ignored unless a call is InProgress; it asks for the opposite of the last state
                // the softphone reported.
                if (calls.Any(CallState.InProgress))
                {
                    Softphone.SetMicrophoneMute(!microphoneMuted);
                }
            });
        }

        /// <summary>The softphone's API cannot dial: the softphone comes to the front, where the user redials.</summary>
        public void FromHeadsetRedial()
        {
            Change("redial", () => Softphone.BringInFocus());
        }

        /// <summary>A key pressed in an open call is sent to the far end.</summary>
        public void FromHeadsetPhoneKeyNumber(char key, bool keyPressed)
        {
            // Only presses count, releases do not. This path has no lock, log or redraw.
            if (keyPressed && calls.Any(CallState.InProgress))
            {
                Softphone.Dial(key.ToString());
            }
        }

        public void FromHeadsetPhoneKeyClear(bool keyPressed)
        {
        }

        public void FromHeadsetLineBusyChanged(bool lineBusy)
        {
            // The parameter hides the field, hence this.
            Change("line busy " + lineBusy, () => this.lineBusy = lineBusy);
        }

        public void FromHeadsetIdleBusyChanged(bool idleBusy)
        {
            // Does not go through Change, so idle busy changes neither the log nor the headset's
            // lamps.
            IsDeviceIdleBusy = idleBusy;
            if (SetPresenceEnabled)
            {
                Softphone.UpdatePresenceForIdleBusy(idleBusy);
            }
        }

        public void FromHeadsetFireAlarm()
        {
            Log.Write("CallManager: fire alarm from the headset");
        }

        public void SetBusyLight(bool state)
        {
            // A local copy, so the null check and the call use the same device even if the setter
            // runs at the same time.
            var device = headset;
            if (device != null)
            {
                device.SetBusyLight(state);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (sync)
                {
                    // With no headset, ShowCalls stops driving it; Softphone is left as it is.
                    headset = null;
                }
            }
        }

        /// <summary>
        /// A call that the client reports as ongoing without an earlier ring is added as an
        /// incoming InProgress call; a known call also loses its remote hold flag.
        /// </summary>
        private void Open(string callId)
        {
            var call = calls.FindCall(callId);
            if (call == null)
            {
                calls.PlaceCall(callId, CallState.InProgress, CallDirection.IncomingCall);
                return;
            }
            call.CallState = CallState.InProgress;
            call.OnRemotehold = false;
        }

        private void Change(string what, Action change)
        {
            lock (sync)
            {
                try
                {
                    change();
                    // Logged after the change and before the redraw, with the calls joined by
                    // Calls.ToString.
                    Log.Write(string.Format("CallManager: {0}. Calls: {1}", what, calls));
                    ShowCalls();
                }
                catch (Exception e)
                {
                    // An exception from the change, the log or ShowCalls is swallowed here, and a
                    // change that failed halfway keeps what it had already set.
                    Log.Write("CallManager: " + what + " failed", e);
                }
            }
        }

        private void ShowCalls()
        {
            // Dialled calls and calls whose answer or resume is pending count as open, so the
            // headset goes off hook as soon as the user acts.
            bool open = calls.Any(CallState.InProgress) || calls.Any(CallState.OutgoingRing)
                || calls.Any(CallState.InProgressPending) || calls.Any(CallState.IncomingRingInProgressPending);
            if (headset != null)
            {
                // With one IncomingRing call and one InProgress call, open is true, so the ringer
                // is off and the headset is off hook.
                headset.SetRinger(calls.Any(CallState.IncomingRing) && !open);
                headset.SetOffHook(open);
                // OnHoldCalls includes calls on remote hold, and the hold lamp shows only when
                // nothing is open.
                headset.SetHold(!open && calls.OnHoldCalls.Count > 0);
                headset.SetMute(open && microphoneMuted);
                SetBusyLight(IsDeviceBusy);
            }
            // Presence is updated even without a headset, but only when enabled and a softphone is
            // set.
            if (SetPresenceEnabled && Softphone != null)
            {
                Softphone.UpdatePresence(IsDeviceBusy);
            }
        }
    }
}
