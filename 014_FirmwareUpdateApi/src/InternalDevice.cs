/*
 * Wraps a USB HID device as an endpoint for GN protocol packets. The constructor copies identity
 * fields from the HID device, creates a protocol handler over it, and finds the top-level
 * collection whose main usage page is the GN protocol page. Read and write requests build a packet
 * for a given GNP address, copy any payload into it, and wait on the handler for a response. Event
 * packets are sent without waiting. Incoming event packets and removal of that collection are
 * raised again as this object's own events, with this object as sender. Dispose unhooks both
 * handlers and disposes the protocol handler.
 */
using System;
using System.Linq;
using GnProtocol;
using GnProtocolOverUsbHid;
using UsbHidDevice;
using UsbHidDeviceInterface;

namespace FirmwareUpdateApi
{
    internal class InternalDevice : IDevice, IDisposable
    {
        private readonly IGnProtocol gnpHandler;
        private readonly ITopLevelCollection gnpCollection;

        public int VendorId { get; private set; }

        public int NormalModeProductId { get; private set; }

        public int FirmwareUpdateModeProductId { get; private set; }

        public string Name { get; private set; }

        public Version FirmwareVersion { get; private set; }

        public int FirmwareUpdateProtocolId { get; private set; }
        /// <summary>
        /// Unlike the other properties, this can be set from outside. The constructor starts it at
        /// 1, and EnterFwUpdateMode sends its packet to whatever value it holds at call time.
        /// </summary>
        public int PrimaryGnpAddress { get; set; }

        public bool HasGnpAddress2 { get; private set; }

        public bool HasDockableHeadset { get; private set; }

        public bool SupportsLanguagePackRegion { get; private set; }

        public bool SupportsTunePackRegion { get; private set; }

        public bool SupportsLanguageCode { get; private set; }

        public int FirmwareUpdateDurationInSeconds { get; private set; }

        public event System.EventHandler<GnpInputEventArgs> GnpEventDataReceived;

        public event System.EventHandler DeviceRemoved;

        public InternalDevice(IUsbHidDevice hidDevice)
        {
            VendorId = hidDevice.VendorId;
            NormalModeProductId = hidDevice.ProductId;
            Name = hidDevice.Name;
            FirmwareVersion = hidDevice.FirmwareVersion;
            PrimaryGnpAddress = 1;
            gnpHandler = new GnProtocolOverUsbHid.GnProtocolOverUsbHid(hidDevice);
            gnpHandler.GnProtocolEventPacketReceived += OnGnProtocolEventPacketReceived;
            // First throws if no collection uses the GN protocol usage page, so construction fails
            // for such devices.
            gnpCollection = hidDevice.TopLevelCollections.First(c => c.MainUsagePage == GnProtocolOverUsbHid.GnProtocolOverUsbHid.GnProtocolUsagePage);
            gnpCollection.DeviceRemoved += OnDeviceRemoved;
        }

        private void OnGnProtocolEventPacketReceived(object sender, GnProtocolPacketInputEventArgs e)
        {
            // With no subscribers the incoming event packet is dropped. Otherwise only its command
            // and data are passed on.
            if (GnpEventDataReceived != null)
            {
                GnpEventDataReceived(this, new GnpInputEventArgs { Command = e.Packet.Command, Data = e.Packet.Data });
            }
        }

        private void OnDeviceRemoved(object sender, EventArgs e)
        {
            if (DeviceRemoved != null)
            {
                DeviceRemoved(this, EventArgs.Empty);
            }
        }

        public void GetDeviceType(out int majorType, out int identifier, int targetGnpAddress)
        {
            GnpPacket packet = GnProtocol.GnpCommands.GnpIdentType;
            packet.DestinationAddress = (byte)targetGnpAddress;

            GnpPacket response = gnpHandler.SendGnProtocolPacketAndWaitForResponse(packet);
            // The device type comes from the response payload: byte 2 is the major type and byte 3
            // is the identifier.
            majorType = response.Data[2];
            identifier = response.Data[3];

        }

        public void EnterFwUpdateMode()
        {
            GnpPacket packet = new GnpPacket { Command = 7, Type = GnpPacket.PacketType.Write, DestinationAddress = (byte)PrimaryGnpAddress };
            // The call waits for the device to answer, but nothing from the response is used.
            gnpHandler.SendGnProtocolPacketAndWaitForResponse(packet);
            
        }

        public byte[] SendGnpReadPacket(int targetGnpAddress, int command, byte[] data)
        {
            GnpPacket packet = new GnpPacket { DestinationAddress = (byte)targetGnpAddress, Type = GnpPacket.PacketType.Read, Command = (byte)command };
            // A null or empty payload sends the packet with its default Data. Copying means later
            // changes to the caller's array do not alter the packet.
            if (data != null && data.Length > 0)
            {
                packet.Data = new byte[data.Length];
                Array.Copy(data, packet.Data, data.Length);
            }
            return gnpHandler.SendGnProtocolPacketAndWaitForResponse(packet).Data;
        }

        public void SendGnpWritePacket(int targetGnpAddress, int command, byte[] data)
        {
            GnpPacket packet = new GnpPacket { DestinationAddress = (byte)targetGnpAddress, Type = GnpPacket.PacketType.Write, Command = (byte)command };
            if (data != null && data.Length > 0)
            {
                packet.Data = new byte[data.Length];
                Array.Copy(data, packet.Data, data.Length);
            }
            gnpHandler.SendGnProtocolPacketAndWaitForResponse(packet);
        }

        public void SendGnpEventPacket(int targetGnpAddress, int command, byte[] data)
        {
            GnpPacket packet = new GnpPacket { DestinationAddress = (byte)targetGnpAddress, Type = GnpPacket.PacketType.Event, Command = (byte)command };
            if (data != null && data.Length > 0)
            {
                packet.Data = new byte[data.Length];
                Array.Copy(data, packet.Data, data.Length);
            }
            // Unlike read and write, this does not wait for a response and returns nothing.
            gnpHandler.SendGnProtocolPacket(packet);
        }

        public Version GetFirmwareVersion(int targetGnpAddress)
        {
            return ReadVersion(targetGnpAddress, GnpCommands.GNP_IDENT_VERSION);
        }

        public Version GetGraphicsFirmwareVersion(int targetGnpAddress)
        {
            return ReadVersion(targetGnpAddress, 0x09);
        }

        public Version GetLanguagePackFirmwareVersion(int targetGnpAddress)
        {
            return ReadVersion(targetGnpAddress, 0x06);
        }

        public int GetLanguagePackRegion(int targetGnpAddress)
        {
            // Sends an identity read with selector 0x07 and returns byte 1 of the reply.
            return SendGnpReadPacket(targetGnpAddress, GnpCommands.GNP_IDENT, new byte[] { 0x07 })[1];
        }

        public int GetLanguageCode(int targetGnpAddress)
        {
            byte[] data = SendGnpReadPacket(targetGnpAddress, 0x13, new byte[] { 0x08 });
            // The code is stored little-endian in bytes 1 and 2. For example, bytes 0x09 and 0x04
            // give 0x09 + (0x04 << 8) = 0x0409, which is 1033.
            return data[1] + (data[2] << 8);
        }

        private Version ReadVersion(int targetGnpAddress, byte id)
        {
            // Shared by the three version getters. It sends an identity read whose only payload
            // byte selects which version to read. The ASCII text from offset 1 of the reply is
            // then parsed by the Version constructor, which throws if the text is not a valid
            // version string.
            return new Version(GnpDataSerializer.DeserializeAsciiString(SendGnpReadPacket(targetGnpAddress, GnpCommands.GNP_IDENT, new[] { id }), 1, true));
        }

        public void Dispose()
        {
            // Detaching both handlers before disposing stops events from reaching this object's
            // subscribers after disposal.
            if (gnpHandler != null)
            {
                gnpHandler.GnProtocolEventPacketReceived -= OnGnProtocolEventPacketReceived;
                gnpCollection.DeviceRemoved -= OnDeviceRemoved;
                gnpHandler.Dispose();
            }
        }
    }    
}
