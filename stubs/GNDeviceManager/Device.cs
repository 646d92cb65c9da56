// STAND-IN (see DeviceManager.cs): one attached device of the device manager library. Its
// parameters are those the simulated device holds, read and written with the type they hold (a
// command holds none); the device configuration gives their names, access and defaults. The
// changes the device makes itself are passed on as ParameterChanged. Raw GN
// protocol packets go to the device's GN protocol collection.
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using GnProtocol;
using SimulatedUsbBus;

namespace GNDeviceManager
{
    public delegate void ParameterChangedEventHandler(EventParameterChangedEventArgs e);

    public class Device
    {
        private static readonly TimeSpan PacketTimeout = TimeSpan.FromSeconds(2);

        private readonly XDocument configuration;
        private bool detached;

        internal Device(SimulatedDevice simulated, int handle, XDocument configuration)
        {
            Simulated = simulated;
            DeviceHandle = handle;
            this.configuration = configuration;
            simulated.ParameterChanged += OnParameterChanged;
        }

        public event ParameterChangedEventHandler ParameterChanged;

        public int DeviceHandle { get; private set; }
        public string ProductName { get { return Simulated.Name; } }
        public int VendorId { get { return Simulated.VendorId; } }
        /// <summary>The product id in hexadecimal, "0x" first.</summary>
        public string ProductId { get { return string.Format("0x{0:X4}", Simulated.ProductId); } }
        public string FirmwareVersion { get { return Simulated.FirmwareVersion.ToString(); } }

        /// <summary>The path of the GN protocol collection, else of the first.</summary>
        public string UsbDevicePath
        {
            get { return (Simulated.Collections.FirstOrDefault(c => c.UsagePage == SimulatedDevice.GnProtocolUsagePage) ?? Simulated.Collections[0]).DevicePath; }
        }

        internal SimulatedDevice Simulated { get; private set; }

        public bool IsParameterSupported(int parameterId)
        {
            return Simulated.HasParameter(parameterId);
        }

        public string GetParameterNameFromId(int parameterId)
        {
            var parameter = Describe(configuration, parameterId);
            return parameter == null ? null : (string)parameter.Attribute("name");
        }

        public ParameterAttributes[] GetSupportedParameters()
        {
            return Simulated.ParameterIds.Select(GetParameterAttributes).ToArray();
        }

        public ParameterAttributes GetParameterAttributes(int parameterId)
        {
            var parameter = Describe(configuration, parameterId);
            return new ParameterAttributes
            {
                id = parameterId,
                name = GetParameterNameFromId(parameterId),
                dataType = TypeOf(parameterId),
                access = Access(parameter),
                isAbsolute = true,
                isSetting = parameter != null && (bool?)parameter.Attribute("setting") == true,
                isEvent = parameter != null && (bool?)parameter.Attribute("event") == true
            };
        }

        public void SendCommand(int parameterId, int targetGnpAddress)
        {
            Check(parameterId, DataType.VOID);
            Simulated.SendCommand(parameterId);
        }

        public void SetParameter(int parameterId, bool value, int targetGnpAddress)
        {
            Set(parameterId, DataType.BOOL, value);
        }

        public void SetParameter(int parameterId, int value, int targetGnpAddress)
        {
            Set(parameterId, DataType.INTEGER, value);
        }

        public void SetParameter(int parameterId, string value, int targetGnpAddress)
        {
            Set(parameterId, DataType.STRING, value);
        }

        /// <summary>The third argument (no caller passes one) is not used.</summary>
        public void SetParameter(int parameterId, byte[] value, object unused, int targetGnpAddress)
        {
            Set(parameterId, DataType.BINARY, value);
        }

        public bool GetBooleanParameter(int parameterId, int targetGnpAddress)
        {
            return (bool)Get(parameterId, DataType.BOOL);
        }

        public int GetIntegerParameter(int parameterId, int targetGnpAddress)
        {
            return (int)Get(parameterId, DataType.INTEGER);
        }

        public string GetStringParameter(int parameterId, int targetGnpAddress)
        {
            return (string)Get(parameterId, DataType.STRING);
        }

        public byte[] GetBinaryParameter(int parameterId, int targetGnpAddress)
        {
            return (byte[])Get(parameterId, DataType.BINARY);
        }

        /// <summary>Sends a GN protocol read packet and returns the response packet.</summary>
        public byte[] SendGnpReadPacket(byte[] packetData)
        {
            return SendPacket(packetData);
        }

        public void SendGnpWritePacket(byte[] packetData)
        {
            SendPacket(packetData);
        }

        internal static XElement Describe(XDocument configuration, int parameterId)
        {
            return configuration == null ? null : configuration.Root.Elements("parameter")
                .FirstOrDefault(p => (int)p.Attribute("id") == parameterId);
        }

        internal void SetDefaultValues()
        {
            foreach (var id in Simulated.ParameterIds)
            {
                var parameter = Describe(configuration, id);
                var text = parameter == null ? null : (string)parameter.Attribute("default");
                if (text == null)
                {
                    continue;
                }
                switch (TypeOf(id))
                {
                    case DataType.BOOL: Simulated.WriteParameter(id, bool.Parse(text)); break;
                    case DataType.INTEGER: Simulated.WriteParameter(id, int.Parse(text, CultureInfo.InvariantCulture)); break;
                    case DataType.STRING: Simulated.WriteParameter(id, text); break;
                }
            }
        }

        internal void Detach()
        {
            detached = true;
            Simulated.ParameterChanged -= OnParameterChanged;
        }

        private DataType TypeOf(int parameterId)
        {
            var value = Simulated.GetParameter(parameterId);
            return value is bool ? DataType.BOOL : value is int ? DataType.INTEGER : value is string ? DataType.STRING
                : value is byte[] ? DataType.BINARY : DataType.VOID;
        }

        private static AccessMode Access(XElement parameter)
        {
            var access = parameter == null ? null : (string)parameter.Attribute("access");
            return access == null ? AccessMode.READ_WRITE : (AccessMode)Enum.Parse(typeof(AccessMode), access);
        }

        private object Get(int parameterId, DataType type)
        {
            Check(parameterId, type);
            if (Access(Describe(configuration, parameterId)) == AccessMode.WRITE_ONLY)
            {
                throw new ParameterAccessViolationException(parameterId, "The parameter cannot be read: " + parameterId);
            }
            return Simulated.GetParameter(parameterId);
        }

        private void Set(int parameterId, DataType type, object value)
        {
            Check(parameterId, type);
            if (Access(Describe(configuration, parameterId)) == AccessMode.READ_ONLY)
            {
                throw new ParameterAccessViolationException(parameterId, "The parameter cannot be written: " + parameterId);
            }
            Simulated.WriteParameter(parameterId, value);
        }

        private void Check(int parameterId, DataType type)
        {
            if (detached)
            {
                throw new DeviceDetachedException("The device is detached");
            }
            if (!Simulated.HasParameter(parameterId))
            {
                throw new UnsupportedParameterException(parameterId, "The device does not support parameter " + parameterId);
            }
            if (TypeOf(parameterId) != type)
            {
                throw new ParameterTypeMismatchException(parameterId, string.Format("Parameter {0} is {1}, not {2}", parameterId, TypeOf(parameterId), type));
            }
        }

        private byte[] SendPacket(byte[] packetData)
        {
            if (detached)
            {
                throw new DeviceDetachedException("The device is detached");
            }
            var request = GnpPacket.Deserialize(packetData);
            byte[] response = null;
            using (var answered = new ManualResetEventSlim())
            using (var handle = UsbBus.Open(UsbDevicePath))
            {
                handle.InputReportReceived += report =>
                {
                    var packet = GnpPacket.Deserialize(report);
                    if (packet.Type == GnpPacket.PacketType.Response && packet.SequenceNumber == request.SequenceNumber)
                    {
                        response = report;
                        answered.Set();
                    }
                };
                handle.WriteOutputReport(packetData);
                if (!answered.Wait(PacketTimeout))
                {
                    throw new DeviceTimeoutException("The device did not answer");
                }
            }
            return response;
        }

        private void OnParameterChanged(int parameterId, object value)
        {
            ParameterChanged?.Invoke(new EventParameterChangedEventArgs
            {
                parameterId = parameterId,
                parameterName = GetParameterNameFromId(parameterId),
                isAbsolute = true,
                newValue = value
            });
        }
    }
}
