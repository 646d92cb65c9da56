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
    private const int NOTIFY_HYSTERESIS_LEVEL = 1000;
    private const byte GNP_IDENT_CON_HEADSET_NAME = 4;
    private const byte GNP_IDENT_TYPE_HEADSET = 1;
    private const byte GNP_DEVICE_ATTACH_EVENT = 1;
    private const byte GNP_DEVICE_DETACH_EVENT = 2;
    private readonly List<int> acceptedParentDeviceUsbProductIds;
    private readonly List<DongleInfo> attachedDongles;
    private readonly CancellationTokenSource cts;
    private readonly BlockingCollection<OutOfRangeItem> outOfRangeActionCollection;
    private readonly ILogger logger;
    private readonly object eventLockObject;
    private IUsbDeviceScanner usbDeviceScanner;

    public event ChildDeviceEventHandler ChildDeviceConnected;

    public event ChildDeviceEventHandler ChildDeviceDisconnected;

    public ReadOnlyCollection<ChildDeviceInfo> ConnectedChildDevices
    {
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
        return new ReadOnlyCollection<ChildDeviceInfo>((IList<ChildDeviceInfo>) childDeviceInfoList);
      }
    }

    public ChildDeviceScanner(int[] acceptedParentDeviceUsbProductIds, IUsbDeviceScanner usbDeviceScanner, ILogger logger)
    {
      this.logger = logger;
      this.usbDeviceScanner = usbDeviceScanner;
      this.acceptedParentDeviceUsbProductIds = new List<int>((IEnumerable<int>) acceptedParentDeviceUsbProductIds);
      this.eventLockObject = new object();
      this.attachedDongles = new List<DongleInfo>();
      this.cts = new CancellationTokenSource();
      this.outOfRangeActionCollection = new BlockingCollection<OutOfRangeItem>();
    }

    public void Start()
    {
      this.logger.Write("ChildDeviceScanner.Start. Starting child scanner");
      Task.Factory.StartNew((Action) (() =>
      {
        try
        {
          this.ExecuteOutOfRangeActions(this.cts.Token);
        }
        catch (Exception ex)
        {
          this.logger.Write(string.Format("ChildDeviceScanner.Start. Got an exception: {0}", (object) ex.Message));
        }
      }), TaskCreationOptions.LongRunning);
      foreach (UsbDeviceInfo.UsbHidDeviceInfo attachedFenlarioHidDevice in (IEnumerable<UsbDeviceInfo.UsbHidDeviceInfo>) this.usbDeviceScanner.AttachedFenlarioHidDevices)
        this.AddDongleDeviceIfSupported(attachedFenlarioHidDevice);
      this.usbDeviceScanner.FenlarioUsbHidDeviceAdded += new UsbHidDeviceAddRemoveHandler(this.OnFenlarioHidDeviceAdded);
      this.usbDeviceScanner.FenlarioUsbHidDeviceRemoved += new UsbHidDeviceAddRemoveHandler(this.OnFenlarioHidDeviceRemoved);
      this.logger.Write("ChildDeviceScanner.Start. Child scanner started");
    }

    private void AddDongleDeviceIfSupported(UsbDeviceInfo.UsbHidDeviceInfo deviceinfo)
    {
      if (deviceinfo.VendorId != 2830)
        return;
      if (!this.acceptedParentDeviceUsbProductIds.Contains(deviceinfo.ProductId))
      {
        this.logger.Write(string.Format("ChildDeviceScanner.AddDongleDeviceIfSupported. PID '0x{0:X04}' is not a supported dongle PID", (object) deviceinfo.ProductId));
        return;
      }
      if (!deviceinfo.IsGnProtocolSupported)
        return;
      this.logger.Write(string.Format("ChildDeviceScanner.AddDongleDeviceIfSupported. Dongle '{0}' attached", (object) deviceinfo.Name));
      Task.Factory.StartNew((Action) (() =>
      {
        try
        {
          this.CreateDongleDevice(deviceinfo);
        }
        catch (Exception ex)
        {
          this.logger.Write(string.Format("ChildDeviceScanner.AddDongleDeviceIfSupported. Got an exception: {0}", (object) ex.Message));
        }
      }));
    }

    private void OnFenlarioHidDeviceAdded(UsbDeviceInfo.UsbHidDeviceInfo deviceinfo)
    {
      try
      {
        this.AddDongleDeviceIfSupported(deviceinfo);
      }
      catch (Exception ex)
      {
        this.logger.Write(string.Format("ChildDeviceScanner.OnFenlarioHidDeviceAdded exception: {0}", (object) ex.Message));
      }
    }

    private void OnFenlarioHidDeviceRemoved(UsbDeviceInfo.UsbHidDeviceInfo deviceinfo)
    {
      try
      {
        this.logger.Write(string.Format("ChildDeviceScanner.OnFenlarioHidDeviceRemoved. Dongle '{0}' removed", (object) deviceinfo.Name));
        ChildDeviceInfo e = (ChildDeviceInfo) null;
        lock (this.attachedDongles)
        {
          DongleInfo dongleInfo = this.attachedDongles.Find((Predicate<DongleInfo>) (x => deviceinfo.Equals((object) x.DeviceInfo)));
          if (dongleInfo != null)
          {
            if (dongleInfo.ChildInfo != null)
              e = new ChildDeviceInfo(dongleInfo.ChildInfo.Name, dongleInfo.ChildInfo.SupportsGnProtocol, dongleInfo.ChildInfo.MajorType, dongleInfo.ChildInfo.SubType, dongleInfo.ChildInfo.SerialNumber, dongleInfo.DeviceInfo);
            this.attachedDongles.Remove(dongleInfo);
            dongleInfo.ChildInfo = (InternalChildInfo) null;
            this.DisposeDongleInfo(dongleInfo);
          }
        }
        if (e != null)
        {
          ChildDeviceEventHandler childDeviceDisconnected = this.ChildDeviceDisconnected;
          if (childDeviceDisconnected == null)
            return;
          childDeviceDisconnected(e);
        }
      }
      catch (Exception ex)
      {
        this.logger.Write(string.Format("ChildDeviceScanner.OnFenlarioHidDeviceRemoved exception: {0}", (object) ex.Message));
      }
    }

    private void CreateDongleDevice(UsbDeviceInfo.UsbHidDeviceInfo deviceInfo)
    {
      try
      {
        IUsbHidDevice hidInterface = (IUsbHidDevice) new UsbHidDevice.UsbHidDevice(deviceInfo);
        ITopLevelCollection topLevelCollection = hidInterface.TopLevelCollections.FirstOrDefault<ITopLevelCollection>((Func<ITopLevelCollection, bool>) (x => (int) x.MainUsagePage == 65280));
        if (topLevelCollection == null)
          return;
        topLevelCollection.ButtonInputReceived += new EventHandler<HidButtonInputEventArgs>(this.OnHidButtonInputReceived);
        topLevelCollection.Open();
        IGnProtocol gnpHandler = (IGnProtocol) new GnProtocolOverUsbHid.GnProtocolOverUsbHid(hidInterface);
        gnpHandler.GnProtocolEventPacketReceived += new EventHandler<GnProtocolPacketInputEventArgs>(this.OnGnProtocolEventPacketReceived);
        lock (this.attachedDongles)
          this.attachedDongles.Add(new DongleInfo(deviceInfo, hidInterface, gnpHandler));
        this.logger.Write("ChildDeviceScanner.CreateDongleDevice: Sending GNP_DEVICE_ATTACH_EVENT to the dongle");
        this.SendDeviceAttachEvent(gnpHandler);
        try
        {
          this.logger.Write("ChildDeviceScanner.CreateDongleDevice: Reading GNP_IDENT_CON_HEADSET_NAME");
          string reply = this.ReadConnectedHeadsetName(gnpHandler);
          this.logger.Write("ChildDeviceScanner.CreateDongleDevice: GNP_IDENT_CON_HEADSET_NAME reply: " + reply);
          OutOfRangeItem outOfRangeItem = new OutOfRangeItem()
          {
            ActionType = OutOfRangeItem.ActionTypeEnum.Connect,
            Action = (Action) (() => this.QueryChildDeviceInfo(gnpHandler)),
            ParentDeviceInstanceId = deviceInfo.DeviceInstanceId
          };
          this.outOfRangeActionCollection.Add(outOfRangeItem, this.cts.Token);
        }
        catch (Exception ex)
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
        if ((int) e.MainUsagePage != 65280 || e.UsageInfo.UsagePage != (ushort) 65328 || (int) e.UsageInfo.Usage != 65532)
          return;
        try
        {
          ITopLevelCollection sentTlc = (ITopLevelCollection) sender;
          this.logger.Write(string.Format("ChildDeviceScanner.OnHidButtonInputReceived: '{0}': TEL_OUT_OF_RANGE = {1}", (object) sentTlc.ParentDevice.Name, (object) e.Value));
          if (e.Value)
          {
            OutOfRangeItem outOfRangeItem = new OutOfRangeItem()
            {
              ActionType = OutOfRangeItem.ActionTypeEnum.Disconnect,
              Action = (Action) (() => this.RemoveChildDeviceFromParent(sentTlc.ParentDevice.DeviceInstanceId)),
              ParentDeviceInstanceId = sentTlc.ParentDevice.DeviceInstanceId
            };
            this.outOfRangeActionCollection.Add(outOfRangeItem, this.cts.Token);
          }
          else
          {
            lock (this.attachedDongles)
            {
              DongleInfo dongleInfo = this.attachedDongles.Find((Predicate<DongleInfo>) (x => x.HidDevice.Equals((object) sentTlc.ParentDevice)));
              if (dongleInfo != null)
              {
                OutOfRangeItem outOfRangeItem = new OutOfRangeItem()
                {
                  ActionType = OutOfRangeItem.ActionTypeEnum.Connect,
                  Action = (Action) (() => this.QueryChildDeviceInfo(dongleInfo.GnProtocol)),
                  ParentDeviceInstanceId = sentTlc.ParentDevice.DeviceInstanceId
                };
                this.outOfRangeActionCollection.Add(outOfRangeItem, this.cts.Token);
              }
            }
          }
        }
        catch (Exception ex)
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
          if (packet.Command == (byte) 13 && packet.Data.Length > 2 && ((int) packet.Data[1] == 1 && (int) packet.Data[2] == 4))
          {
            bool flag1 = (int) packet.Data[0] == 1;
            bool flag2 = (int) packet.Data[0] == 2;
            if (flag1 || flag2)
            {
              lock (this.attachedDongles)
              {
                DongleInfo dongleInfo = this.attachedDongles.Find((Predicate<DongleInfo>) (x => x.GnProtocol.Equals((object) gnpInterface)));
                if (dongleInfo != null)
                {
                  if (flag1)
                  {
                    this.logger.Write("ChildDeviceScanner.OnGnProtocolEventPacketReceived: GNP_DEVICE_ATTACH_EVENT from address 4");
                    OutOfRangeItem outOfRangeItem = new OutOfRangeItem()
                    {
                      ActionType = OutOfRangeItem.ActionTypeEnum.Connect,
                      Action = (Action) (() => this.QueryChildDeviceInfo(gnpInterface)),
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
                      Action = (Action) (() => this.RemoveChildDeviceFromParent(dongleInfo.HidDevice.DeviceInstanceId)),
                      ParentDeviceInstanceId = dongleInfo.HidDevice.DeviceInstanceId
                    };
                    this.outOfRangeActionCollection.Add(outOfRangeItem, this.cts.Token);
                  }
                }
              }
            }
          }
        }
        catch (Exception ex)
        {
        }
      }
    }

    private void ExecuteOutOfRangeActions(CancellationToken ct)
    {
      while (true)
      {
        try
        {
          OutOfRangeItem outOfRangeItem1 = this.outOfRangeActionCollection.Take(ct);
          if (outOfRangeItem1.ActionType == OutOfRangeItem.ActionTypeEnum.Connect)
          {
            OutOfRangeItem outOfRangeItem2 = (OutOfRangeItem) null;
            if (this.outOfRangeActionCollection.TryTake(out outOfRangeItem2, 1000, ct))
            {
              if (outOfRangeItem2.ActionType != OutOfRangeItem.ActionTypeEnum.Disconnect || !(outOfRangeItem1.ParentDeviceInstanceId == outOfRangeItem2.ParentDeviceInstanceId))
              {
                outOfRangeItem1.Action();
                outOfRangeItem2.Action();
              }
            }
            else
              outOfRangeItem1.Action();
          }
          else
            outOfRangeItem1.Action();
        }
        catch (OperationCanceledException ex)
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
      int num1 = 3;
      string s1 = (string) null;
      string childSerialNo = (string) null;
      bool supportsGnProtocol = false;
      lock (this.attachedDongles)
      {
        this.logger.Write("ChildDeviceScanner.QueryChildDeviceInfo");
        DongleInfo dongleInfo = this.attachedDongles.Find((Predicate<DongleInfo>) (x => x.GnProtocol.Equals((object) parentDeviceGnpInterface)));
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
      while (num1 > 0)
      {
        --num1;
        Thread.Sleep(500);
        try
        {
          s1 = this.ReadConnectedHeadsetName(parentDeviceGnpInterface);
          break;
        }
        catch (Exception ex)
        {
          this.logger.Write("ChildDeviceScanner.QueryChildDeviceInfo exception reading connected headset name: " + ex.Message);
          s1 = (string) null;
        }
        this.logger.Write("ChildDeviceScanner.QueryChildDeviceInfo: Retry reading connected headset name");
        Thread.Sleep(1000);
      }
      if (s1 == null)
      {
        this.logger.Write("ChildDeviceScanner.QueryChildDeviceInfo: Could not get headset name - ignoring child device");
      }
      else
      {
        int majorType = 0;
        int identifier = 0;
        int num2 = 3;
        while (num2 > 0)
        {
          --num2;
          try
          {
            this.GetDeviceType(parentDeviceGnpInterface, (byte) 4, out majorType, out identifier);
            childSerialNo = this.ReadSerialNumber(parentDeviceGnpInterface, (byte) 4);
            supportsGnProtocol = true;
            break;
          }
          catch (DeviceRemovedException ex)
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
          Name = s1,
          SupportsGnProtocol = supportsGnProtocol
        };
        if (supportsGnProtocol)
        {
          childInfo.MajorType = new int?(majorType);
          childInfo.SubType = new int?(identifier);
          childInfo.SerialNumber = childSerialNo;
        }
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
      ChildDeviceInfo childDeviceInfo = (ChildDeviceInfo) null;
      this.logger.Write("ChildDeviceScanner.AddChildDeviceToParentAndReturnInfo");
      lock (this.attachedDongles)
      {
        DongleInfo dongleInfo = this.attachedDongles.Find((Predicate<DongleInfo>) (x => x.GnProtocol.Equals((object) parentDeviceGnpInterface)));
        if (dongleInfo != null)
        {
          if (dongleInfo.ChildInfo != null)
          {
            this.logger.Write("ChildDeviceScanner.AddChildDeviceToParentAndReturnInfo: dongle already has child info.");
            return (ChildDeviceInfo) null;
          }
          dongleInfo.ChildInfo = childInfo;
          childDeviceInfo = new ChildDeviceInfo(childInfo.Name, childInfo.SupportsGnProtocol, childInfo.MajorType, childInfo.SubType, childInfo.SerialNumber, dongleInfo.DeviceInfo);
        }
      }
      return childDeviceInfo;
    }

    private void RemoveChildDeviceFromParent(string parentDeviceInstanceId)
    {
      ChildDeviceInfo deviceInfo = (ChildDeviceInfo) null;
      lock (this.attachedDongles)
      {
        DongleInfo dongleInfo = this.attachedDongles.Find((Predicate<DongleInfo>) (x => x.HidDevice.DeviceInstanceId.Equals(parentDeviceInstanceId)));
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
        dongleInfo.ChildInfo = (InternalChildInfo) null;
      }
      ChildDeviceEventHandler childDeviceDisconnected = this.ChildDeviceDisconnected;
      if (childDeviceDisconnected == null)
        return;
      childDeviceDisconnected(deviceInfo);
    }

    private void SendDeviceAttachEvent(IGnProtocol gnp)
    {
      try
      {
        GnpPacket gnpDeviceAttachEvent = GnpCommands.GnpDeviceAttachEvent;
        gnpDeviceAttachEvent.DestinationAddress = (byte) 1;
        gnp.SendGnProtocolPacket(gnpDeviceAttachEvent);
      }
      catch (Exception ex)
      {
      }
    }

    private string ReadConnectedHeadsetName(IGnProtocol gnp)
    {
      GnpPacket packet = new GnpPacket()
      {
        DestinationAddress = (byte) 1,
        Command = (byte) 2,
        Type = GnpPacket.PacketType.Read,
        Data = new byte[1]{ (byte) 4 }
      };
      return GnpDataSerializer.DeserializeUtf8String(gnp.SendGnProtocolPacketAndWaitForResponse(packet).Data, 1, true);
    }

    private string ReadSerialNumber(IGnProtocol gnp, byte gnpAddress)
    {
      GnpPacket gnpIdentId = GnpCommands.GnpIdentId;
      gnpIdentId.DestinationAddress = gnpAddress;
      gnpIdentId.SequenceNumber = (byte) 0;
      GnpPacket gnpPacket = gnp.SendGnProtocolPacketAndWaitForResponse(gnpIdentId);
      return Encoding.ASCII.GetString(gnpPacket.Data, 2, (int) gnpPacket.Data[1]);
    }

    private void GetDeviceType(IGnProtocol gnp, byte gnpAddress, out int majorType, out int identifier)
    {
      GnpPacket gnpIdentType = GnpCommands.GnpIdentType;
      gnpIdentType.DestinationAddress = gnpAddress;
      gnpIdentType.SequenceNumber = (byte) 0;
      GnpPacket gnpPacket = gnp.SendGnProtocolPacketAndWaitForResponse(gnpIdentType);
      majorType = (int) gnpPacket.Data[2];
      identifier = (int) gnpPacket.Data[3];
    }

    private void DisposeDongleInfo(DongleInfo di)
    {
      try
      {
        di.GnProtocol.GnProtocolEventPacketReceived -= new EventHandler<GnProtocolPacketInputEventArgs>(this.OnGnProtocolEventPacketReceived);
        ((IDisposable) di.GnProtocol).Dispose();
        ((IDisposable) di.HidDevice).Dispose();
      }
      catch (Exception ex)
      {
      }
    }

    public void Dispose()
    {
      if (this.cts != null)
        this.cts.Cancel();
      if (this.usbDeviceScanner != null)
      {
        this.usbDeviceScanner.FenlarioUsbHidDeviceAdded -= new UsbHidDeviceAddRemoveHandler(this.OnFenlarioHidDeviceAdded);
        this.usbDeviceScanner.FenlarioUsbHidDeviceRemoved -= new UsbHidDeviceAddRemoveHandler(this.OnFenlarioHidDeviceRemoved);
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
