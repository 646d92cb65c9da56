/*
 * Tracks accepted USB dongles and reports the headset connected through each one as
 * ChildDeviceConnected and ChildDeviceDisconnected events. Start first launches one long-running
 * consumer that drains a blocking queue of connect and disconnect actions. It then opens every
 * dongle already attached and subscribes to the scanner's add and remove events. Each dongle is
 * opened on its own task and registered in attachedDongles. After that, out-of-range HID input,
 * protocol attach and detach packets and the first name read only enqueue actions, which the
 * consumer runs one at a time. The lock on attachedDongles guards both the list and every dongle's
 * ChildInfo.
 */
using ChildDeviceScannerInterface;
using GnProtocol;
using GnProtocolOverUsbHid;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UsbDeviceInfo;
using UsbDeviceScannerInterface;
using UsbHidDevice;
using UsbHidDeviceInterface;

namespace ChildDeviceScanner
{
  public class ChildDeviceScanner : IChildDeviceScanner, IDisposable
  {
    /// <summary>
    /// Used as the TryTake timeout in milliseconds. A queued connect waits up to this long to see
    /// whether a disconnect for the same dongle follows it.
    /// </summary>
    private const int NOTIFY_HYSTERESIS_LEVEL = 1000;
    private const byte GNP_IDENT_CON_HEADSET_NAME = 4;
    private const byte GNP_IDENT_TYPE_HEADSET = 1;
    /// <summary>
    /// Compared with the first data byte of a GNP_DEVICE event packet; GNP_DEVICE_DETACH_EVENT
    /// below is compared the same way.
    /// </summary>
    private const byte GNP_DEVICE_ATTACH_EVENT = 1;
    private const byte GNP_DEVICE_DETACH_EVENT = 2;
    /// <summary>
    /// Copied from the constructor's array, so later changes to the caller's array have no effect.
    /// </summary>
    private readonly List<int> acceptedParentDeviceUsbProductIds;
    /// <summary>
    /// Serves as the lock for the list and for each entry's ChildInfo. Every read or write of
    /// either happens inside lock(attachedDongles).
    /// </summary>
    private readonly List<DongleInfo> attachedDongles;
    /// <summary>
    /// Cancelling it ends the consumer loop. It also makes any later Add to the queue throw
    /// OperationCanceledException.
    /// </summary>
    private readonly CancellationTokenSource cts;
    /// <summary>
    /// Filled by CreateDongleDevice and the two event handlers, and drained only by
    /// ExecuteOutOfRangeActions. Connect and disconnect work therefore runs in queue order on one
    /// thread.
    /// </summary>
    private readonly BlockingCollection<OutOfRangeItem> outOfRangeActionCollection;
    private readonly ILogger logger;
    /// <summary>
    /// Serializes the HID button handler and the protocol packet handler. Both take this lock
    /// before attachedDongles, always in that order.
    /// </summary>
    private readonly object eventLockObject;
    private IUsbDeviceScanner usbDeviceScanner;

    /// <summary>
    /// Raised on the consumer thread from QueryChildDeviceInfo.
    /// </summary>
    public event ChildDeviceEventHandler ChildDeviceConnected;

    /// <summary>
    /// Raised either on the consumer thread or on the thread that delivers the scanner's removed
    /// callback.
    /// </summary>
    public event ChildDeviceEventHandler ChildDeviceDisconnected;

    public ReadOnlyCollection<ChildDeviceInfo> ConnectedChildDevices
    {
      // Builds a new snapshot under the lock, so callers never see the live list. Dongles without
      // a child are skipped, and with none attached the result is an empty collection.
      get
      {
        List<ChildDeviceInfo> childDeviceInfoList = new List<ChildDeviceInfo>();
        lock (this.attachedDongles)
        {
          foreach (DongleInfo attachedDongle in this.attachedDongles)
          {
            if (attachedDongle.ChildInfo != null)
            {
              ChildDeviceInfo childDeviceInfo = new ChildDeviceInfo(attachedDongle.ChildInfo.Name, attachedDongle.ChildInfo.SupportsGnProtocol, attachedDongle.ChildInfo.MajorType, attachedDongle.ChildInfo.SubType, attachedDongle.ChildInfo.SerialNumber, attachedDongle.DeviceInfo);
              childDeviceInfoList.Add(childDeviceInfo);
            }
          }
        }
        return new ReadOnlyCollection<ChildDeviceInfo>(childDeviceInfoList);
      }
    }

    public ChildDeviceScanner(int[] acceptedParentDeviceUsbProductIds, IUsbDeviceScanner usbDeviceScanner, ILogger logger)
    {
      this.logger = logger;
      this.usbDeviceScanner = usbDeviceScanner;
      this.acceptedParentDeviceUsbProductIds = new List<int>(acceptedParentDeviceUsbProductIds);
      this.eventLockObject = new object();
      this.attachedDongles = new List<DongleInfo>();
      this.cts = new CancellationTokenSource();
      this.outOfRangeActionCollection = new BlockingCollection<OutOfRangeItem>();
    }

    public void Start()
    {
      this.logger.Write("ChildDeviceScanner.Start. Starting child scanner");
      // The consumer is started before any dongle is opened, so actions queued by the first
      // CreateDongleDevice calls are picked up.
      Task.Factory.StartNew(() =>
      {
        try
        {
          this.ExecuteOutOfRangeActions(this.cts.Token);
        }
        catch (Exception ex)
        {
          this.logger.Write(string.Format("ChildDeviceScanner.Start. Got an exception: {0}", ex.Message));
        }
      }, TaskCreationOptions.LongRunning);
      foreach (UsbDeviceInfo.UsbHidDeviceInfo attachedFenlarioHidDevice in this.usbDeviceScanner.AttachedFenlarioHidDevices)
        this.AddDongleDeviceIfSupported(attachedFenlarioHidDevice);
      this.usbDeviceScanner.FenlarioUsbHidDeviceAdded += this.OnFenlarioHidDeviceAdded;
      this.usbDeviceScanner.FenlarioUsbHidDeviceRemoved += this.OnFenlarioHidDeviceRemoved;
      this.logger.Write("ChildDeviceScanner.Start. Child scanner started");
    }

    /// <summary>
    /// A device is accepted only if all three checks pass: it has the fixed vendor id, its product
    /// id is in the accepted list, and it reports GN protocol support. Only a product id mismatch
    /// is logged.
    /// </summary>
    private void AddDongleDeviceIfSupported(UsbDeviceInfo.UsbHidDeviceInfo deviceinfo)
    {
      if (deviceinfo.VendorId != 2830)
        return;
      if (!this.acceptedParentDeviceUsbProductIds.Contains(deviceinfo.ProductId))
      {
        this.logger.Write(string.Format("ChildDeviceScanner.AddDongleDeviceIfSupported. PID '0x{0:X04}' is not a supported dongle PID", deviceinfo.ProductId));
        return;
      }
      if (!deviceinfo.IsGnProtocolSupported)
        return;
      this.logger.Write(string.Format("ChildDeviceScanner.AddDongleDeviceIfSupported. Dongle '{0}' attached", deviceinfo.Name));
      // Opening and querying the dongle runs on a pool task, so neither the Start loop nor the
      // scanner's callback blocks on device I/O.
      Task.Factory.StartNew(() =>
      {
        try
        {
          this.CreateDongleDevice(deviceinfo);
        }
        catch (Exception ex)
        {
          this.logger.Write(string.Format("ChildDeviceScanner.AddDongleDeviceIfSupported. Got an exception: {0}", ex.Message));
        }
      });
    }

    private void OnFenlarioHidDeviceAdded(UsbDeviceInfo.UsbHidDeviceInfo deviceinfo)
    {
      try
      {
        this.AddDongleDeviceIfSupported(deviceinfo);
      }
      catch (Exception ex)
      {
        this.logger.Write(string.Format("ChildDeviceScanner.OnFenlarioHidDeviceAdded exception: {0}", ex.Message));
      }
    }

    /// <summary>
    /// Matches the dongle by its UsbHidDeviceInfo, unlike the queued actions, which match by HID
    /// device, protocol handler or instance id.
    /// </summary>
    private void OnFenlarioHidDeviceRemoved(UsbDeviceInfo.UsbHidDeviceInfo deviceinfo)
    {
      try
      {
        this.logger.Write(string.Format("ChildDeviceScanner.OnFenlarioHidDeviceRemoved. Dongle '{0}' removed", deviceinfo.Name));
        ChildDeviceInfo removedChild = null;
        lock (this.attachedDongles)
        {
          DongleInfo dongleInfo = this.attachedDongles.Find(x => deviceinfo.Equals(x.DeviceInfo));
          if (dongleInfo != null)
          {
            if (dongleInfo.ChildInfo != null)
              removedChild = new ChildDeviceInfo(dongleInfo.ChildInfo.Name, dongleInfo.ChildInfo.SupportsGnProtocol, dongleInfo.ChildInfo.MajorType, dongleInfo.ChildInfo.SubType, dongleInfo.ChildInfo.SerialNumber, dongleInfo.DeviceInfo);
            this.attachedDongles.Remove(dongleInfo);
            dongleInfo.ChildInfo = null;
            this.DisposeDongleInfo(dongleInfo);
          }
        }
        // Raised outside the lock so a subscriber cannot block other users of attachedDongles. No
        // event is raised if the dongle had no child.
        if (removedChild != null)
        {
          ChildDeviceEventHandler childDeviceDisconnected = this.ChildDeviceDisconnected;
          if (childDeviceDisconnected == null)
            return;
          childDeviceDisconnected(removedChild);
        }
      }
      catch (Exception ex)
      {
        this.logger.Write(string.Format("ChildDeviceScanner.OnFenlarioHidDeviceRemoved exception: {0}", ex.Message));
      }
    }

    private void CreateDongleDevice(UsbDeviceInfo.UsbHidDeviceInfo deviceInfo)
    {
      try
      {
        IUsbHidDevice hidInterface = new UsbHidDevice.UsbHidDevice(deviceInfo);
        // Only the collection whose main usage page is the GN protocol page is used. A dongle
        // without one is dropped without logging and without being added to the list.
        ITopLevelCollection topLevelCollection = hidInterface.TopLevelCollections.FirstOrDefault(x => x.MainUsagePage == UsbDeviceInfo.UsbHidDeviceInfo.GnProtocolUsagePage);
        if (topLevelCollection == null)
          return;
        // The handler is subscribed before Open, so input that arrives as soon as the collection
        // opens still reaches the handler.
        topLevelCollection.ButtonInputReceived += this.OnHidButtonInputReceived;
        topLevelCollection.Open();
        IGnProtocol gnpHandler = new GnProtocolOverUsbHid.GnProtocolOverUsbHid(hidInterface);
        gnpHandler.GnProtocolEventPacketReceived += this.OnGnProtocolEventPacketReceived;
        // The dongle must be in the list before the attach event and the queries run.
        // QueryChildDeviceInfo and the packet handler both find it there and otherwise give up.
        lock (this.attachedDongles)
          this.attachedDongles.Add(new DongleInfo(deviceInfo, hidInterface, gnpHandler));
        this.logger.Write("ChildDeviceScanner.CreateDongleDevice: Sending GNP_DEVICE_ATTACH_EVENT to the dongle");
        this.SendDeviceAttachEvent(gnpHandler);
        try
        {
          this.logger.Write("ChildDeviceScanner.CreateDongleDevice: Reading GNP_IDENT_CON_HEADSET_NAME");
          // If this first read throws, the empty catch below skips queuing the connect. The child
          // is then reported only after a later attach packet or out-of-range input.
          string reply = this.ReadConnectedHeadsetName(gnpHandler);
          this.logger.Write("ChildDeviceScanner.CreateDongleDevice: GNP_IDENT_CON_HEADSET_NAME reply: " + reply);
          OutOfRangeItem outOfRangeItem = new OutOfRangeItem()
          {
            ActionType = OutOfRangeItem.ActionTypeEnum.Connect,
            Action = () => this.QueryChildDeviceInfo(gnpHandler),
            ParentDeviceInstanceId = deviceInfo.DeviceInstanceId
          };
          // The queued connect repeats the name read and adds the type and serial queries on the
          // consumer thread.
          this.outOfRangeActionCollection.Add(outOfRangeItem, this.cts.Token);
        }
        catch (Exception)
        {
        }
      }
      catch (Exception ex)
      {
        this.logger.Write("ChildDeviceScanner.CreateDongleDevice: Exception: " + ex.Message);
      }
    }

    private void OnHidButtonInputReceived(object sender, HidButtonInputEventArgs e)
    {
      lock (this.eventLockObject)
      {
        // Reacts only to one usage on the GN protocol collection, which the log names
        // TEL_OUT_OF_RANGE; all other button input is ignored.
        if (e.MainUsagePage != UsbDeviceInfo.UsbHidDeviceInfo.GnProtocolUsagePage || e.UsageInfo.UsagePage != (ushort) 65328 || (int) e.UsageInfo.Usage != 65532)
          return;
        try
        {
          ITopLevelCollection sentTlc = (ITopLevelCollection) sender;
          this.logger.Write(string.Format("ChildDeviceScanner.OnHidButtonInputReceived: '{0}': TEL_OUT_OF_RANGE = {1}", sentTlc.ParentDevice.Name, e.Value));
          // True means out of range, so a disconnect keyed by instance id is queued. False queues
          // a connect using the dongle's protocol handler, but only if the dongle is still in the
          // list.
          if (e.Value)
          {
            OutOfRangeItem outOfRangeItem = new OutOfRangeItem()
            {
              ActionType = OutOfRangeItem.ActionTypeEnum.Disconnect,
              Action = () => this.RemoveChildDeviceFromParent(sentTlc.ParentDevice.DeviceInstanceId),
              ParentDeviceInstanceId = sentTlc.ParentDevice.DeviceInstanceId
            };
            this.outOfRangeActionCollection.Add(outOfRangeItem, this.cts.Token);
          }
          else
          {
            lock (this.attachedDongles)
            {
              DongleInfo dongleInfo = this.attachedDongles.Find(x => x.HidDevice.Equals(sentTlc.ParentDevice));
              if (dongleInfo != null)
              {
                OutOfRangeItem outOfRangeItem = new OutOfRangeItem()
                {
                  ActionType = OutOfRangeItem.ActionTypeEnum.Connect,
                  Action = () => this.QueryChildDeviceInfo(dongleInfo.GnProtocol),
                  ParentDeviceInstanceId = sentTlc.ParentDevice.DeviceInstanceId
                };
                this.outOfRangeActionCollection.Add(outOfRangeItem, this.cts.Token);
              }
            }
          }
        }
        catch (Exception)
        {
        }
      }
    }

    private void OnGnProtocolEventPacketReceived(object sender, GnProtocolPacketInputEventArgs e)
    {
      lock (this.eventLockObject)
      {
        try
        {
          GnpPacket packet = e.Packet;
          IGnProtocol gnpInterface = (IGnProtocol) sender;
          // Handles only GNP_DEVICE packets with at least three data bytes, where byte 1 is 1 and
          // byte 2 is 4. Byte 2 is the same address the type and serial queries later use.
          if (packet.Command == GnpCommands.GNP_DEVICE && packet.Data.Length > 2 && (packet.Data[1] == 1 && packet.Data[2] == 4))
          {
            bool isAttachEvent = packet.Data[0] == GNP_DEVICE_ATTACH_EVENT;
            bool isDetachEvent = packet.Data[0] == GNP_DEVICE_DETACH_EVENT;
            if (isAttachEvent || isDetachEvent)
            {
              lock (this.attachedDongles)
              {
                // The dongle is found by the protocol handler that raised the packet. Packets from
                // a handler no longer in the list are dropped.
                DongleInfo dongleInfo = this.attachedDongles.Find(x => x.GnProtocol.Equals(gnpInterface));
                if (dongleInfo != null)
                {
                  if (isAttachEvent)
                  {
                    this.logger.Write("ChildDeviceScanner.OnGnProtocolEventPacketReceived: GNP_DEVICE_ATTACH_EVENT from address 4");
                    OutOfRangeItem outOfRangeItem = new OutOfRangeItem()
                    {
                      ActionType = OutOfRangeItem.ActionTypeEnum.Connect,
                      Action = () => this.QueryChildDeviceInfo(gnpInterface),
                      ParentDeviceInstanceId = dongleInfo.HidDevice.DeviceInstanceId
                    };
                    this.outOfRangeActionCollection.Add(outOfRangeItem, this.cts.Token);
                  }
                  else
                  {
                    this.logger.Write("ChildDeviceScanner.OnGnProtocolEventPacketReceived: GNP_DEVICE_DETACH_EVENT from address 4");
                    OutOfRangeItem outOfRangeItem = new OutOfRangeItem()
                    {
                      ActionType = OutOfRangeItem.ActionTypeEnum.Disconnect,
                      Action = () => this.RemoveChildDeviceFromParent(dongleInfo.HidDevice.DeviceInstanceId),
                      ParentDeviceInstanceId = dongleInfo.HidDevice.DeviceInstanceId
                    };
                    this.outOfRangeActionCollection.Add(outOfRangeItem, this.cts.Token);
                  }
                }
              }
            }
          }
        }
        catch (Exception)
        {
        }
      }
    }

    private void ExecuteOutOfRangeActions(CancellationToken ct)
    {
      // Runs until the token is cancelled. Any other exception from an action is logged and the
      // loop continues with the next item.
      while (true)
      {
        try
        {
          OutOfRangeItem item = this.outOfRangeActionCollection.Take(ct);
          if (item.ActionType == OutOfRangeItem.ActionTypeEnum.Connect)
          {
            OutOfRangeItem nextItem = null;
            // For example, out-of-range input flips from false to true within 0.6 s, queuing a
            // connect and then a disconnect for the same id. Neither action runs and no events are
            // raised. If nothing arrives within 1000 ms, the connect runs alone.
            if (this.outOfRangeActionCollection.TryTake(out nextItem, NOTIFY_HYSTERESIS_LEVEL, ct))
            {
              // When the next item is anything else, both items run in order. The second item runs
              // without its own wait, even if it is also a connect.
              if (nextItem.ActionType != OutOfRangeItem.ActionTypeEnum.Disconnect || !(item.ParentDeviceInstanceId == nextItem.ParentDeviceInstanceId))
              {
                item.Action();
                nextItem.Action();
              }
            }
            else
              item.Action();
          }
          else
            item.Action();
        }
        catch (OperationCanceledException)
        {
          break;
        }
        catch (Exception ex)
        {
          this.logger.Write("ChildDeviceScanner.ExecuteOutOfRangeActions exception: " + ex.Message);
        }
      }
    }

    private void QueryChildDeviceInfo(IGnProtocol parentDeviceGnpInterface)
    {
      int headsetNameAttempts = 3;
      string headsetName = null;
      string childSerialNo = null;
      bool supportsGnProtocol = false;
      // The lock is held only for this check. The slow protocol reads below run unlocked, which is
      // why AddChildDeviceToParentAndReturnInfo checks again.
      lock (this.attachedDongles)
      {
        this.logger.Write("ChildDeviceScanner.QueryChildDeviceInfo");
        DongleInfo dongleInfo = this.attachedDongles.Find(x => x.GnProtocol.Equals(parentDeviceGnpInterface));
        if (dongleInfo != null)
        {
          if (dongleInfo.ChildInfo != null)
          {
            this.logger.Write("ChildDeviceScanner.QueryChildDeviceInfo: Dongle already has a child device.");
            return;
          }
        }
        else
        {
          this.logger.Write("ChildDeviceScanner.QueryChildDeviceInfo: Unable to find parent dongle.");
          return;
        }
      }
      // Makes up to three attempts, each preceded by a 500 ms wait, with 1000 ms more after each
      // failure. If the name never arrives, about 4.5 s pass and nothing is reported.
      while (headsetNameAttempts > 0)
      {
        --headsetNameAttempts;
        Thread.Sleep(500);
        try
        {
          headsetName = this.ReadConnectedHeadsetName(parentDeviceGnpInterface);
          break;
        }
        catch (Exception ex)
        {
          this.logger.Write("ChildDeviceScanner.QueryChildDeviceInfo exception reading connected headset name: " + ex.Message);
          headsetName = null;
        }
        this.logger.Write("ChildDeviceScanner.QueryChildDeviceInfo: Retry reading connected headset name");
        Thread.Sleep(1000);
      }
      if (headsetName == null)
      {
        this.logger.Write("ChildDeviceScanner.QueryChildDeviceInfo: Could not get headset name - ignoring child device");
      }
      else
      {
        int majorType = 0;
        int identifier = 0;
        int deviceTypeAttempts = 3;
        // Makes up to three attempts, sleeping 2000 ms after each failure. If all three fail, the
        // child is still reported with its name, SupportsGnProtocol false and a null type, subtype
        // and serial.
        while (deviceTypeAttempts > 0)
        {
          --deviceTypeAttempts;
          try
          {
            this.GetDeviceType(parentDeviceGnpInterface, (byte) 4, out majorType, out identifier);
            childSerialNo = this.ReadSerialNumber(parentDeviceGnpInterface, (byte) 4);
            supportsGnProtocol = true;
            break;
          }
          catch (DeviceRemovedException)
          {
            this.logger.Write("ChildDeviceScanner.QueryChildDeviceInfo DeviceRemovedException reading type/serialNo");
            return;
          }
          catch (Exception ex)
          {
            this.logger.Write("ChildDeviceScanner.QueryChildDeviceInfo exception reading type/serialNo: " + ex.Message);
          }
          this.logger.Write("ChildDeviceScanner.QueryChildDeviceInfo: Retry get device type and serial number.");
          Thread.Sleep(2000);
        }
        InternalChildInfo childInfo = new InternalChildInfo()
        {
          Name = headsetName,
          SupportsGnProtocol = supportsGnProtocol
        };
        if (supportsGnProtocol)
        {
          childInfo.MajorType = new int?(majorType);
          childInfo.SubType = new int?(identifier);
          childInfo.SerialNumber = childSerialNo;
        }
        // Returns null if the dongle was removed or gained a child during the unlocked reads. In
        // that case no Connected event is raised.
        ChildDeviceInfo deviceInfo = this.AddChildDeviceToParentAndReturnInfo(parentDeviceGnpInterface, childInfo);
        if (deviceInfo == null)
          return;
        ChildDeviceEventHandler childDeviceConnected = this.ChildDeviceConnected;
        if (childDeviceConnected == null)
          return;
        childDeviceConnected(deviceInfo);
      }
    }

    private ChildDeviceInfo AddChildDeviceToParentAndReturnInfo(IGnProtocol parentDeviceGnpInterface, InternalChildInfo childInfo)
    {
      ChildDeviceInfo childDeviceInfo = null;
      this.logger.Write("ChildDeviceScanner.AddChildDeviceToParentAndReturnInfo");
      lock (this.attachedDongles)
      {
        // Only the first caller to set ChildInfo gets a non-null result. This prevents two
        // Connected events for one dongle.
        DongleInfo dongleInfo = this.attachedDongles.Find(x => x.GnProtocol.Equals(parentDeviceGnpInterface));
        if (dongleInfo != null)
        {
          if (dongleInfo.ChildInfo != null)
          {
            this.logger.Write("ChildDeviceScanner.AddChildDeviceToParentAndReturnInfo: dongle already has child info.");
            return null;
          }
          dongleInfo.ChildInfo = childInfo;
          childDeviceInfo = new ChildDeviceInfo(childInfo.Name, childInfo.SupportsGnProtocol, childInfo.MajorType, childInfo.SubType, childInfo.SerialNumber, dongleInfo.DeviceInfo);
        }
      }
      return childDeviceInfo;
    }

    private void RemoveChildDeviceFromParent(string parentDeviceInstanceId)
    {
      ChildDeviceInfo deviceInfo = null;
      lock (this.attachedDongles)
      {
        // Looks the dongle up by instance id because the queued disconnect captured only that
        // string. A missing dongle or a missing child makes a repeated disconnect do nothing.
        DongleInfo dongleInfo = this.attachedDongles.Find(x => x.HidDevice.DeviceInstanceId.Equals(parentDeviceInstanceId));
        if (dongleInfo != null)
        {
          if (dongleInfo.ChildInfo == null)
          {
            this.logger.Write("ChildDeviceScanner.RemoveChildDeviceFromParent: dongle has no child info.");
            return;
          }
        }
        else
        {
          this.logger.Write("ChildDeviceScanner.RemoveChildDeviceFromParent: Unable to find parent dongle.");
          return;
        }
        this.logger.Write("ChildDeviceScanner.RemoveChildDeviceFromParent");
        deviceInfo = new ChildDeviceInfo(dongleInfo.ChildInfo.Name, dongleInfo.ChildInfo.SupportsGnProtocol, dongleInfo.ChildInfo.MajorType, dongleInfo.ChildInfo.SubType, dongleInfo.ChildInfo.SerialNumber, dongleInfo.DeviceInfo);
        // Clearing ChildInfo lets a later connect attach a child again and stops a second
        // disconnect from raising the event twice.
        dongleInfo.ChildInfo = null;
      }
      ChildDeviceEventHandler childDeviceDisconnected = this.ChildDeviceDisconnected;
      if (childDeviceDisconnected == null)
        return;
      childDeviceDisconnected(deviceInfo);
    }

    /// <summary>
    /// Failures are swallowed so that CreateDongleDevice still goes on to the name read.
    /// </summary>
    private void SendDeviceAttachEvent(IGnProtocol gnp)
    {
      try
      {
        GnpPacket gnpDeviceAttachEvent = GnpCommands.GnpDeviceAttachEvent;
        gnpDeviceAttachEvent.DestinationAddress = (byte) 1;
        gnp.SendGnProtocolPacket(gnpDeviceAttachEvent);
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Sent to address 1, the same destination as the attach event. Errors and timeouts propagate
    /// to the caller, which decides whether to retry.
    /// </summary>
    private string ReadConnectedHeadsetName(IGnProtocol gnp)
    {
      GnpPacket packet = new GnpPacket()
      {
        DestinationAddress = (byte) 1,
        Command = GnpCommands.GNP_IDENT,
        Type = GnpPacket.PacketType.Read,
        Data = new byte[1]{ GNP_IDENT_CON_HEADSET_NAME }
      };
      return GnpDataSerializer.DeserializeUtf8String(gnp.SendGnProtocolPacketAndWaitForResponse(packet).Data, 1, true);
    }

    private string ReadSerialNumber(IGnProtocol gnp, byte gnpAddress)
    {
      GnpPacket gnpIdentId = GnpCommands.GnpIdentId;
      gnpIdentId.DestinationAddress = gnpAddress;
      gnpIdentId.SequenceNumber = (byte) 0;
      GnpPacket gnpPacket = gnp.SendGnProtocolPacketAndWaitForResponse(gnpIdentId);
      // Byte 1 of the reply holds the length and the text starts at byte 2. For example, data [x,
      // 3, 'A', 'B', 'C'] gives "ABC".
      return Encoding.ASCII.GetString(gnpPacket.Data, 2, (int) gnpPacket.Data[1]);
    }

    private void GetDeviceType(IGnProtocol gnp, byte gnpAddress, out int majorType, out int identifier)
    {
      GnpPacket gnpIdentType = GnpCommands.GnpIdentType;
      gnpIdentType.DestinationAddress = gnpAddress;
      gnpIdentType.SequenceNumber = (byte) 0;
      GnpPacket gnpPacket = gnp.SendGnProtocolPacketAndWaitForResponse(gnpIdentType);
      // The major type is taken from data byte 2 and the identifier from data byte 3 of the reply.
      majorType = gnpPacket.Data[2];
      identifier = gnpPacket.Data[3];
    }

    private void DisposeDongleInfo(DongleInfo di)
    {
      try
      {
        // Unsubscribing before disposing stops late packets from reaching the handler. Errors are
        // ignored so that Dispose still releases the remaining dongles.
        di.GnProtocol.GnProtocolEventPacketReceived -= this.OnGnProtocolEventPacketReceived;
        di.GnProtocol.Dispose();
        di.HidDevice.Dispose();
      }
      catch (Exception)
      {
      }
    }

    public void Dispose()
    {
      // Cancelling first stops the consumer and makes later queue additions fail before the
      // dongles are torn down. No Disconnected events are raised here.
      if (this.cts != null)
        this.cts.Cancel();
      if (this.usbDeviceScanner != null)
      {
        this.usbDeviceScanner.FenlarioUsbHidDeviceAdded -= this.OnFenlarioHidDeviceAdded;
        this.usbDeviceScanner.FenlarioUsbHidDeviceRemoved -= this.OnFenlarioHidDeviceRemoved;
      }
      lock (this.attachedDongles)
      {
        foreach (DongleInfo di in this.attachedDongles)
          this.DisposeDongleInfo(di);
        this.attachedDongles.Clear();
      }
    }
  }
}
