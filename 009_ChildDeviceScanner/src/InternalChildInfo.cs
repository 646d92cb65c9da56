/*
 * Child headset record stored on its dongle; the type, subtype and serial are filled only when the
 * protocol queries succeed.
 */
namespace ChildDeviceScanner
{
  internal class InternalChildInfo
  {
    public string Name { get; set; }

    public int? MajorType { get; set; }

    public int? SubType { get; set; }

    public string SerialNumber { get; set; }

    public bool SupportsGnProtocol { get; set; }
  }
}
