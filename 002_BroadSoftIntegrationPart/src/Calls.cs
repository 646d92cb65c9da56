/*
 * Keeps the calls in a list that is locked on itself. Each read returns a new list or a single
 * element, so callers can loop over it while it changes. The Call objects are shared references,
 * so SetCallState and CallManager change their fields outside the lock.
 */
using System.Collections.Generic;
using System.Linq;

namespace BroadSoftIntegration_Part
{
    public class Call : ICall
    {
        public string CallId { get; set; }
        public string ConferenceId { get; set; }
        public bool OnRemotehold { get; set; }
        public string CallerId { get; set; }
        public CallState CallState { get; set; }
        public CallDirection CallDirection { get; set; }

        public override string ToString()
        {
            return string.Format("{0} {1} {2} ({3}){4}", CallId, CallDirection, CallState, CallerId, OnRemotehold ? " on remote hold" : "");
        }
    }

    /// <summary>The calls the softphone has, in the order they came.</summary>
    public class Calls : ICalls
    {
        private readonly List<ICall> calls = new List<ICall>();

        public List<ICall> AllCalls
        {
            get { lock (calls) return calls.ToList(); }
        }

        public List<ICall> OnHoldCalls
        {
            get { lock (calls) return calls.Where(IsOnHold).ToList(); }
        }

        public int NumberOfCalls
        {
            get { lock (calls) return calls.Count; }
        }

        /// <summary>Adds the call, or gives a call already known its new state.</summary>
        public void PlaceCall(string callId, CallState callState, CallDirection callDirection, string callerId = null, string conferenceId = null)
        {
            lock (calls)
            {
                // FindCall takes the same lock again, which is allowed because C# locks are
                // reentrant.
                var call = FindCall(callId);
                if (call == null)
                {
                    calls.Add(new Call { CallId = callId, CallState = callState, CallDirection = callDirection, CallerId = callerId, ConferenceId = conferenceId });
                    return;
                }
                // For a known id only the state changes; the direction, caller id and conference
                // id stay from the first report.
                call.CallState = callState;
            }
        }

        public void EndCall(string callId)
        {
            // Removes every entry with that id; an unknown id changes nothing.
            lock (calls) calls.RemoveAll(c => c.CallId == callId);
        }

        public List<ICall> GetConferenceCalls(string conferenceId)
        {
            // The null check means that a null conferenceId matches no call.
            lock (calls) return calls.Where(c => c.ConferenceId != null && c.ConferenceId == conferenceId).ToList();
        }

        public List<ICall> GetConferenceCalls()
        {
            lock (calls) return calls.Where(c => c.ConferenceId != null).ToList();
        }

        public ICall GetNextOnHoldCall()
        {
            // The first held call in arrival order, whether held locally or remotely.
            lock (calls) return calls.FirstOrDefault(IsOnHold);
        }

        public ICall FindCall(string callId)
        {
            lock (calls) return calls.FirstOrDefault(c => c.CallId == callId);
        }

        public bool Any(CallState callState)
        {
            // Goes through FindCall, so it locks only once.
            return FindCall(callState) != null;
        }

        public ICall FindCall(CallState callState)
        {
            lock (calls) return calls.FirstOrDefault(c => c.CallState == callState);
        }

        public void SetCallState(string callId, CallState newCallState)
        {
            // The lookup is locked, but the state is written after that lock is released.
            var call = FindCall(callId);
            if (call != null)
            {
                call.CallState = newCallState;
            }
        }

        public override string ToString()
        {
            lock (calls) return string.Join("; ", calls.Select(c => c.ToString()));
        }

        private static bool IsOnHold(ICall call)
        {
            // A call on remote hold counts as held, whatever its own state.
            return call.CallState == CallState.OnLocalHold || call.OnRemotehold;
        }
    }
}
