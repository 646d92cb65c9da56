/*
 * A queued connect or disconnect action, tagged with its dongle's instance id so the consumer can
 * pair the two.
 */
using System;

namespace ChildDeviceScanner
{
  internal class OutOfRangeItem
  {
    public OutOfRangeItem.ActionTypeEnum ActionType { get; set; }

    public Action Action { get; set; }

    public string ParentDeviceInstanceId { get; set; }

    public enum ActionTypeEnum
    {
      Connect,
      Disconnect,
    }
  }
}
