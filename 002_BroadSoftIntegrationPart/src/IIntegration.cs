/*
 * Callback signatures for reporting device changes and status text.
 */
namespace BroadSoftIntegration_Part
{
    public delegate void UpdateCallControlDelegate( string usbDevicePath, string deviceName );
    public delegate void UpdateAudioInputDelegate( string deviceName );
    public delegate void UpdateStatusMessageDelegate( string msg );
}
