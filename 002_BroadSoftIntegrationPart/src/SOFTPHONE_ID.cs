namespace BroadSoftIntegration_Part
{
    /// <summary>
    /// The preferred-softphone codes that the devices know (0 legacy, 7 a softphone that the host
    /// application's call handling drives, 8 none, 255 the standard softphone).
    /// </summary>
    public enum SOFTPHONE_ID
    {
        BROADSOFTUCONE = 7
    }
}
