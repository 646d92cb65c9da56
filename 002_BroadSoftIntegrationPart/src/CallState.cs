namespace BroadSoftIntegration_Part
{
	public enum CallState
	{
		OutgoingRing, 		// We are ringing someone (if we are using a headset the ring tone is played)
		IncomingRing, 		// We are ringing incoming call on headset
		InProgress, 		// We have a call that is open
		OnLocalHold,		// A local hold - usually initiated using a Jabra headset
		FinishPending, 		// We have accepted that the call will end - i.e no further action is possible
		InProgressPending, 
		OnHoldPending,
		IncomingRingInProgressPending
	};
}
