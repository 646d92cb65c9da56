// STAND-IN: one simulated USB HID device (see UsbBus.cs). It answers GN protocol reads and writes
// from a table of values, keyed by unit address, command and value id, that writes change; a value
// it does not hold gets no answer. A dongle's child (a headset behind it) adds its values while it
// is connected and is announced with the GN device attach/detach event. Values marked configMode
// take writes only in configuration mode, which a granted permission read starts and the
// end-configuration-mode write ends; a write of the factory reset value restores the values the
// device file gave; the Bluetooth connect and disconnect writes connect and disconnect the child.
// A device with a firmware update mode product id enters that mode on the GN protocol DFU request
// (or when a DFU engine stand-in puts it there): it leaves the HID bus and shows as a USB device
// with that product id, takes an image, and on leaving the mode runs the image it took (see
// FirmwareImage) and comes back in normal mode. A dongle with an over-the-air transport takes an
// image for the headset behind it in GN protocol writes (connect, start, data, end) and runs it there.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using GnProtocol;
using GnProtocolCommands;

namespace SimulatedUsbBus
{
    public enum HidReportKind
    {
        Input,
        Output,
        Feature
    }

    public partial class SimulatedDevice
    {
        /// <summary>The collection that carries the GN protocol.</summary>
        public const int GnProtocolUsagePage = 0xFF00;

        private const byte GNP_DFU_REQUEST = 0x07;
        private const byte GNP_OTA = 0x1A;
        private const byte GNP_OTA_START = 0x01;
        private const byte GNP_OTA_DATA = 0x02;
        private const byte GNP_OTA_END = 0x03;
        private const byte GNP_OTA_CONNECT = 0x04;
        private const byte DongleAddress = 1;
        private const byte ChildAddress = 4;

        private readonly object sync = new object();
        private readonly Dictionary<Tuple<int, int, int>, byte[]> values = new Dictionary<Tuple<int, int, int>, byte[]>();
        private readonly Dictionary<Tuple<int, int, int>, byte[]> defaults = new Dictionary<Tuple<int, int, int>, byte[]>();
        private readonly HashSet<Tuple<int, int, int>> configModeValues = new HashSet<Tuple<int, int, int>>();
        private readonly HashSet<Tuple<int, int, int>> written = new HashSet<Tuple<int, int, int>>();
        private readonly List<HidHandle> handles = new List<HidHandle>();
        private readonly List<Tuple<int, int, byte[], Action>> requestHandlers = new List<Tuple<int, int, byte[], Action>>();
        private Task delivery = Task.FromResult(0);

        public SimulatedDevice(int vendorId, int productId, string name, string serialNumber, Version firmwareVersion, string instanceId = null)
        {
            VendorId = vendorId;
            ProductId = NormalProductId = productId;
            Name = name;
            SerialNumber = serialNumber;
            FirmwareVersion = firmwareVersion;
            InstanceId = instanceId ?? string.Format(@"USB\VID_{0:X4}&PID_{1:X4}\{2}", vendorId, productId, serialNumber);
            FirmwareAddress = 1;
            UsbPort = 1;
            OtaAddresses = new List<int>();
            Images = new List<byte[]>();
            Collections = new List<SimulatedCollection>();
            ChildValues = new Dictionary<Tuple<int, int, int>, byte[]>();
        }

        public int VendorId { get; private set; }
        /// <summary>The product id the device shows now: the firmware update mode one while in that mode.</summary>
        public int ProductId { get; private set; }
        public int NormalProductId { get; private set; }
        public int FirmwareUpdateModeProductId { get; set; }
        /// <summary>The GN protocol unit whose version value (identity command, version id) the firmware sets.</summary>
        public int FirmwareAddress { get; set; }
        public bool IsInFirmwareUpdateMode { get; private set; }
        /// <summary>Whether the device, in firmware update mode, is a CSR DFU device (one the CSR DFU engine lists).</summary>
        public bool IsCsrDfuDevice { get; set; }
        /// <summary>The units of the dongle's over-the-air transports to the headset behind it.</summary>
        public List<int> OtaAddresses { get; private set; }
        private readonly List<byte> otaImage = new List<byte>();
        /// <summary>The port of the hub the device is on.</summary>
        public int UsbPort { get; set; }
        /// <summary>The images the device took in firmware update mode, until it runs them.</summary>
        public List<byte[]> Images { get; private set; }
        public string Name { get; private set; }
        public string SerialNumber { get; private set; }
        public Version FirmwareVersion { get; private set; }
        public string InstanceId { get; private set; }
        public List<SimulatedCollection> Collections { get; private set; }

        /// <summary>The values of the child device, present in the table while it is connected.</summary>
        public Dictionary<Tuple<int, int, int>, byte[]> ChildValues { get; private set; }
        public bool IsChildConnected { get; private set; }
        public bool IsInConfigMode { get; private set; }

        /// <summary>The device resets into its firmware update mode.</summary>
        public void EnterFirmwareUpdateMode()
        {
            lock (sync)
            {
                if (IsInFirmwareUpdateMode || FirmwareUpdateModeProductId == 0)
                {
                    return;
                }
                IsInFirmwareUpdateMode = true;
                ProductId = FirmwareUpdateModeProductId;
            }
            Remove();
            UsbBus.RaiseDevicesChanged();
        }

        public void Download(byte[] image)
        {
            lock (sync) Images.Add(image);
        }

        /// <summary>The device resets into normal mode, running the images it took, if any.</summary>
        public void LeaveFirmwareUpdateMode()
        {
            lock (sync)
            {
                if (!IsInFirmwareUpdateMode)
                {
                    return;
                }
                foreach (var image in Images.Select(i => new FirmwareImage(i)))
                {
                    values[Key(image.Address ?? FirmwareAddress, GnpValue.GNP_IDENT, image.ValueId)] = Text(image.Version.ToString());
                    if (image.Address == null)
                    {
                        FirmwareVersion = image.Version;
                    }
                }
                Images.Clear();
                IsInFirmwareUpdateMode = false;
                ProductId = NormalProductId;
            }
            UsbBus.RaiseDevicesChanged();
        }

        public SimulatedCollection AddCollection(int usagePage, params HidButton[] buttons)
        {
            var collection = new SimulatedCollection(this, usagePage, Collections.Count + 1, buttons);
            Collections.Add(collection);
            return collection;
        }

        public byte[] GetValue(int address, int command, int id)
        {
            lock (sync)
            {
                byte[] value;
                return values.TryGetValue(Key(address, command, id), out value) ? value : null;
            }
        }

        /// <summary>Whether the device took a write of the value, commands with no value included.</summary>
        public bool HasWritten(int address, int command, int id)
        {
            lock (sync) return written.Contains(Key(address, command, id));
        }

        public void SetValue(int address, int command, int id, byte[] value)
        {
            lock (sync) values[Key(address, command, id)] = value;
        }

        /// <summary>A text value as the device holds it: a length byte, then the text.</summary>
        public static byte[] Text(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            return new[] { (byte)bytes.Length }.Concat(bytes).ToArray();
        }

        public void ConnectChild()
        {
            lock (sync)
            {
                foreach (var value in ChildValues) values[value.Key] = value.Value;
                IsChildConnected = true;
            }
            SendEvent(DongleAddress, GnpValue.GNP_DEVICE, new byte[] { 1, DongleAddress, ChildAddress });
        }

        public void DisconnectChild()
        {
            lock (sync)
            {
                foreach (var key in ChildValues.Keys) values.Remove(key);
                IsChildConnected = false;
            }
            SendEvent(DongleAddress, GnpValue.GNP_DEVICE, new byte[] { 2, DongleAddress, ChildAddress });
        }

        public void SendEvent(byte address, byte command, byte[] data)
        {
            Deliver(new GnpPacket { DestinationAddress = address, Type = GnpPacket.PacketType.Event, Command = command, Data = data });
        }

        /// <summary>Presses or releases a button of the input report that has it.</summary>
        public void SetButton(int usagePage, int usage, bool pressed)
        {
            var button = new HidButton(usagePage, usage, HidReportKind.Input);
            var collection = Collections.First(c => c.Buttons.Contains(button));
            IList<HidButton> state;
            lock (sync)
            {
                if (pressed) collection.Pressed.Add(button); else collection.Pressed.Remove(button);
                state = collection.Pressed.ToList();
            }
            foreach (var handle in Handles(collection))
            {
                var h = handle;
                Queue(() => h.RaiseInputButtons(state));
            }
        }

        /// <summary>Whether the host has set a button of an output or feature report on.</summary>
        public bool IsSet(int usagePage, int usage, HidReportKind kind)
        {
            lock (sync) return Collections.Any(c => c.Pressed.Contains(new HidButton(usagePage, usage, kind)));
        }

        internal HidHandle Open(SimulatedCollection collection)
        {
            var handle = new HidHandle(this, collection);
            lock (sync) handles.Add(handle);
            return handle;
        }

        internal void Close(HidHandle handle)
        {
            lock (sync) handles.Remove(handle);
        }

        internal void Remove()
        {
            foreach (var handle in Handles(null))
            {
                handle.RaiseRemoved();
            }
        }

        internal IList<HidButton> GetButtons(SimulatedCollection collection, HidReportKind kind)
        {
            lock (sync) return collection.Pressed.Where(b => b.Kind == kind).ToList();
        }

        internal void SetButtons(SimulatedCollection collection, HidReportKind kind, IEnumerable<HidButton> pressed)
        {
            lock (sync)
            {
                collection.Pressed.RemoveWhere(b => b.Kind == kind);
                foreach (var button in pressed.Where(collection.Buttons.Contains)) collection.Pressed.Add(button);
            }
        }

        /// <summary>The device firmware: answers a GN protocol packet written to it.</summary>
        internal void Receive(byte[] report)
        {
            var request = GnpPacket.Deserialize(report);
            if (request.Command == GNP_DFU_REQUEST && FirmwareUpdateModeProductId != 0 && request.Type != GnpPacket.PacketType.Response)
            {
                if (request.Type == GnpPacket.PacketType.Write)
                {
                    Deliver(new GnpPacket { DestinationAddress = request.DestinationAddress, Type = GnpPacket.PacketType.Response, Command = request.Command, SequenceNumber = request.SequenceNumber });
                }
                Task.Delay(100).ContinueWith(t => EnterFirmwareUpdateMode());
                return;
            }
            if (request.Type == GnpPacket.PacketType.Event || request.Type == GnpPacket.PacketType.Response)
            {
                return;
            }
            if (request.Type == GnpPacket.PacketType.Write && request.Command == GNP_OTA && OtaAddresses.Contains(request.DestinationAddress))
            {
                ReceiveOverTheAir(request);
                return;
            }
            byte id = request.Data.Length > 0 ? request.Data[0] : (byte)0;
            var key = Key(request.DestinationAddress, request.Command, id);
            byte[] answer;
            lock (sync)
            {
                byte[] value;
                if (!values.TryGetValue(key, out value) ||
                    (request.Type == GnpPacket.PacketType.Write && configModeValues.Contains(key) && !IsInConfigMode))
                {
                    return;
                }
                if (request.Type == GnpPacket.PacketType.Write)
                {
                    written.Add(key);
                }
                if (request.Type != GnpPacket.PacketType.Write)
                {
                    IsInConfigMode |= IsConfigModeCommand(request, GnpValue.GNP_DEVICE_GET_CONFIG_MODE_PERMISSION) && value.Length > 0 && value[0] != 0;
                    answer = new[] { id }.Concat(value).ToArray();
                }
                else if (request.Command == GnpValue.GNP_CONFIG && id == GnpValue.GNP_CONFIG_SETDEFAULT)
                {
                    foreach (var saved in defaults) values[saved.Key] = saved.Value;
                    answer = new[] { id };
                }
                else
                {
                    IsInConfigMode &= !IsConfigModeCommand(request, GnpValue.GNP_DEVICE_END_CONFIG_MODE);
                    values[key] = request.Data.Skip(1).ToArray();
                    answer = new[] { id };
                }
            }
            if (request.Type == GnpPacket.PacketType.Write && request.Command == GnpValue.GNP_BT && id == GnpValue.GNP_BT_CONNECT)
            {
                ConnectChild();
            }
            else if (request.Type == GnpPacket.PacketType.Write && request.Command == GnpValue.GNP_BT && id == GnpValue.GNP_BT_DISCONNECT)
            {
                DisconnectChild();
            }
            Deliver(new GnpPacket
            {
                DestinationAddress = request.DestinationAddress,
                Type = GnpPacket.PacketType.Response,
                Command = request.Command,
                SequenceNumber = request.SequenceNumber,
                Data = answer
            });
            foreach (var handler in Handlers(request))
            {
                Task.Delay(100).ContinueWith(t => handler());
            }
        }

        /// <summary>The over-the-air transport: the image for the child, which runs it at the end; with no child connected, a transfer is refused (not answered).</summary>
        private void ReceiveOverTheAir(GnpPacket request)
        {
            byte id = request.Data.Length > 0 ? request.Data[0] : (byte)0;
            lock (sync)
            {
                if (id != GNP_OTA_CONNECT && !IsChildConnected)
                {
                    return;
                }
                if (id == GNP_OTA_START)
                {
                    otaImage.Clear();
                }
                else if (id == GNP_OTA_DATA)
                {
                    otaImage.AddRange(request.Data.Skip(1));
                }
                else if (id == GNP_OTA_END)
                {
                    var image = new FirmwareImage(otaImage.ToArray());
                    values[Key(image.Address ?? ChildAddress, GnpValue.GNP_IDENT, image.ValueId)] = ChildValues[Key(image.Address ?? ChildAddress, GnpValue.GNP_IDENT, image.ValueId)] = Text(image.Version.ToString());
                }
                else if (id != GNP_OTA_END && id != GNP_OTA_CONNECT)
                {
                    return;
                }
            }
            if (id == GNP_OTA_CONNECT && !IsChildConnected)
            {
                ConnectChild();
            }
            Deliver(new GnpPacket { DestinationAddress = request.DestinationAddress, Type = GnpPacket.PacketType.Response, Command = request.Command, SequenceNumber = request.SequenceNumber, Data = new[] { id } });
        }

        /// <summary>
        /// What the device does, after answering, on a request to the unit and command whose data
        /// starts with the bytes: e.g. a system with several USB faces shows another one.
        /// </summary>
        public void OnRequest(int address, int command, byte[] data, Action action)
        {
            lock (sync) requestHandlers.Add(Tuple.Create(address, command, data, action));
        }

        private List<Action> Handlers(GnpPacket request)
        {
            lock (sync) return requestHandlers
                .Where(h => h.Item1 == request.DestinationAddress && h.Item2 == request.Command && request.Data.Take(h.Item3.Length).SequenceEqual(h.Item3))
                .Select(h => h.Item4).ToList();
        }

        private static bool IsConfigModeCommand(GnpPacket request, byte id)
        {
            return request.Command == GnpValue.GNP_DEVICE && request.Data.Length > 0 && request.Data[0] == id;
        }

        private void Deliver(GnpPacket packet)
        {
            var report = packet.Serialize();
            foreach (var handle in Handles(null).Where(h => h.UsagePage == GnProtocolUsagePage))
            {
                var h = handle;
                if (packet.Type == GnpPacket.PacketType.Response)
                {
                    // A response goes at once, on a thread of its own: it must not wait behind a host
                    // that is still handling an event packet, nor for a free thread-pool thread.
                    new System.Threading.Thread(() => h.RaiseInputReport(report)) { IsBackground = true }.Start();
                }
                else
                {
                    Queue(() => h.RaiseInputReport(report));
                }
            }
        }

        /// <summary>Reports reach the host in order, on another thread, as from a real device.</summary>
        private void Queue(Action action)
        {
            lock (sync) delivery = delivery.ContinueWith(t => action());
        }

        private List<HidHandle> Handles(SimulatedCollection collection)
        {
            lock (sync) return handles.Where(h => collection == null || h.Collection == collection).ToList();
        }

        private static Tuple<int, int, int> Key(int address, int command, int id)
        {
            return Tuple.Create(address, command, id);
        }

        internal static SimulatedDevice FromXml(XElement element)
        {
            var device = new SimulatedDevice(
                UsbBus.Number(element.Attribute("vendorId")),
                UsbBus.Number(element.Attribute("productId")),
                (string)element.Attribute("name"),
                (string)element.Attribute("serialNumber"),
                new Version((string)element.Attribute("firmwareVersion") ?? "1.0"),
                (string)element.Attribute("instanceId"));
            device.FirmwareUpdateModeProductId = element.Attribute("dfuProductId") != null ? UsbBus.Number(element.Attribute("dfuProductId")) : 0;
            device.IsCsrDfuDevice = (bool?)element.Attribute("csrDfu") == true;
            device.FirmwareAddress = element.Attribute("firmwareAddress") != null ? UsbBus.Number(element.Attribute("firmwareAddress")) : 1;
            device.OtaAddresses.AddRange(element.Elements("otaTransport").Select(t => UsbBus.Number(t.Attribute("address"))));
            foreach (var collection in element.Elements("collection"))
            {
                device.AddCollection(UsbBus.Number(collection.Attribute("usagePage")), collection.Elements("button").Select(b => new HidButton(
                    UsbBus.Number(b.Attribute("usagePage")),
                    UsbBus.Number(b.Attribute("usage")),
                    (HidReportKind)Enum.Parse(typeof(HidReportKind), (string)b.Attribute("report")))).ToArray());
            }
            foreach (var value in element.Elements("value"))
            {
                device.values[ValueKey(value)] = device.defaults[ValueKey(value)] = ValueBytes(value);
                if ((bool?)value.Attribute("configMode") == true)
                {
                    device.configModeValues.Add(ValueKey(value));
                }
            }
            device.ReadParameters(element);
            var child = element.Element("child");
            if (child != null)
            {
                foreach (var value in child.Elements("value"))
                {
                    device.ChildValues[ValueKey(value)] = ValueBytes(value);
                }
                if ((bool?)child.Attribute("connected") == true)
                {
                    foreach (var value in device.ChildValues) device.values[value.Key] = value.Value;
                    device.IsChildConnected = true;
                }
            }
            return device;
        }

        private static Tuple<int, int, int> ValueKey(XElement value)
        {
            return Key(UsbBus.Number(value.Attribute("address")), UsbBus.Number(value.Attribute("command")), UsbBus.Number(value.Attribute("id")));
        }

        private static byte[] ValueBytes(XElement value)
        {
            var text = (string)value.Attribute("text");
            if (text != null)
            {
                return Text(text);
            }
            return ((string)value.Attribute("hex") ?? string.Empty)
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(b => byte.Parse(b, NumberStyles.HexNumber, CultureInfo.InvariantCulture))
                .ToArray();
        }
    }
}
