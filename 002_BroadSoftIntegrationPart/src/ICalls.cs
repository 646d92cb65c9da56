/*
 * Stores the set of calls and lets them be queried by call id, by state, by conference id or by
 * remote hold.
 */
using System.Collections.Generic;

namespace BroadSoftIntegration_Part
{
    public interface ICalls
    {
        List<ICall> AllCalls
        {
            get;
        }
        List<ICall> OnHoldCalls
        {
            get;
        }
        int NumberOfCalls
        {
            get;
        }

        /// <summary>
        /// Caller id and conference id are optional and default to null.
        /// </summary>
        void PlaceCall(string callId, CallState callState, CallDirection callDirection, string callerId = null, 
                       string conferenceId = null );
        void EndCall(string callId);
        List<ICall> GetConferenceCalls(string conferenceId);
        /// <summary>
        /// Overload without an id, next to the one that filters by conference id.
        /// </summary>
        List<ICall> GetConferenceCalls();

        ICall GetNextOnHoldCall();

        ICall FindCall(string callId);
        bool Any(CallState callState);
        /// <summary>
        /// Looks a call up by its state, as the other FindCall overload does by call id.
        /// </summary>
        ICall FindCall(CallState callState);

		void SetCallState(string callId, CallState newCallState);

        string ToString();
    }
}
