/*
 * Two possible directions for a call, seen from this user's side.
 */
namespace BroadSoftIntegration_Part
{
    public enum CallDirection
    {
        IncomingCall,
        OutgoingCall
    }
}
