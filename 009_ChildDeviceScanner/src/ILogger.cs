/*
 * Receives the scanner's diagnostic text, one message per call.
 */
namespace ChildDeviceScanner
{
  public interface ILogger
  {
    void Write(string message);
  }
}
