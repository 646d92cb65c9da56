/*
 * Describes one tracked call: its softphone call id, an optional conference id, the caller id, its
 * direction and current state, and whether the remote party has it on hold.
 */
namespace BroadSoftIntegration_Part
{
    public interface ICall
    {
        string CallId
        { 
            get; 
            set;
        }
        string ConferenceId
        {
            get;
            set;
        }

        bool OnRemotehold
        {
            get;
            set;
        }

        string CallerId
        {
            get;
            set;
        }

        CallState CallState
        {
            get;
            set;
        }
        CallDirection CallDirection
        {
            get;
            set;
        }

        /// <summary>
        /// Redeclared so that implementers supply a readable description of the call.
        /// </summary>
        string ToString();
    }
}
