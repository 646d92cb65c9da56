using System;
using GnProtocol;
using GnProtocolOverUsbHid;
using UsbDeviceInfo;
using UsbHidDeviceInterface;
using UsbHidDevice;
using System.Linq;

namespace FirmwareUpdateApi
{
    /// <summary>
    /// The FWU device 
    /// </summary>
    public class FwuDevice : IDevice, IDisposable
    {

        /// <summary>
        /// The gn protocol handler
        /// </summary>
        public IGnProtocol GnProtocolHandler { get; private set; }

        private ITopLevelCollection gnpCollection;

        /// <summary>
        /// The HID Device
        /// </summary>
        public IUsbHidDevice HidDevice { get; private set; }

        public int NormalModeVendorId { get; private set; }
        public int NormalModeProductId { get; private set; }

        /// <summary>
        /// Gets or sets the firmware update vendor id
        /// </summary>
        public int FirmwareUpdateModeVendorId { get; set; }

        /// <summary>
        /// Gets or sets the firmware update product id
        /// </summary>
        public int FirmwareUpdateModeProductId { get; set; }

        public string Name { get; private set; }

        /// <summary>
        /// The firmware version
        /// </summary>
        public Version FirmwareVersion { get; private set; }

        /// <summary>
        /// Gets or sets the firmware update protocol id
        /// </summary>
        public int FirmwareUpdateProtocolId { get; set; }

        /// <summary>
        /// Gets or sets the primary GNP address
        /// </summary>
        public int PrimaryGnpAddress { get; set; }

        /// <summary>
        /// Gets a value indicating whether the device supports GNP.
        /// </summary>
        public bool HasGnProtocolSupport { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether the device has a GNP address 2.
        /// </summary>
        public bool HasGnpAddress2 { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the headset is dockable.
        /// </summary>
        public bool HasDockableHeadset { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the device supports language pack region selection.
        /// </summary>
        public bool SupportsLanguagePackRegion { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the device supports tune pack region selection.
        /// </summary>
        public bool SupportsTunePackRegion { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the device supports language code selection.
        /// </summary>
        public bool SupportsLanguageCode { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the device has a power source of its own.
        /// </summary>
        public bool IsSelfPowered { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether firmware downgrade is allowed.
        /// </summary>
        public bool AllowFirmwareDowngrade { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the device can be recovered after a failed firmware update.
        /// </summary>
        public bool CanBeRecoveredFromFailedUpdate { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the device must be power cycle after a firmware update has been performed.
        /// </summary>
        public bool MustBePowerCycledAfterFirmwareUpdate { get; set; }

        /// <summary>
        /// Gets or sets the duration of a firmware update [seconds]
        /// </summary>
        public int FirmwareUpdateDurationInSeconds { get; set; }

        /// <summary>
        /// Gets or sets the Firmware Information URL
        /// </summary>
        public string FirmwareInfoUrl { get; set; }

        /// <summary>
        /// Gets or sets the firmware update mode command type
        /// </summary>
        public string FirmwareUpdateModeCommandType { get; set; }

        /// <summary>
        /// The device MMI Event data received
        /// </summary>
        public event EventHandler<GnpInputEventArgs> GnpEventDataReceived;

        /// <summary>
        /// The device removed event
        /// </summary>
        public event EventHandler DeviceRemoved;

        /// <summary>
        /// Initializes a new instance of the <see cref="FwuDevice" /> class.
        /// </summary>
        /// <param name="hidDeviceInfo">The HID device info.</param>
        /// <param name="gnpAddress">The gn address.</param>
        public FwuDevice(UsbHidDeviceInfo hidDeviceInfo, int gnpAddress = 1)
        {
            HidDevice = new UsbHidDevice.UsbHidDevice(hidDeviceInfo);

            NormalModeVendorId = HidDevice.VendorId;
            NormalModeProductId = HidDevice.ProductId;
            Name = HidDevice.Name;
            FirmwareVersion = HidDevice.FirmwareVersion;
            PrimaryGnpAddress = gnpAddress;
            HasGnProtocolSupport = HidDevice.HasGnProtocolSupport;
            AllowFirmwareDowngrade = true;
            CanBeRecoveredFromFailedUpdate = true;

            if (HasGnProtocolSupport)
            {
                try
                {
                    GnProtocolHandler = new GnProtocolOverUsbHid.GnProtocolOverUsbHid(HidDevice);
                    GnProtocolHandler.GnProtocolEventPacketReceived += OnGnProtocolEventPacketReceived;
                    gnpCollection = HidDevice.TopLevelCollections.First(c => c.MainUsagePage == GnProtocolOverUsbHid.GnProtocolOverUsbHid.GnProtocolUsagePage);
                    gnpCollection.DeviceRemoved += OnDeviceRemoved;
                    FirmwareVersion = GetFirmwareVersion(PrimaryGnpAddress);
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// Requests the firmware version from the device
        /// </summary>
        /// <returns>The firmware version on the device</returns>
        public Version GetFirmwareVersion(int targetGnpAddress)
        {
            if (!HasGnProtocolSupport)
            {
                throw new InvalidOperationException("GN protocol not supported");
            }

            // Request GNP_IDENT_VERSION
            GnpPacket versionRequest = GnpCommands.GnpIdentVersion;
            versionRequest.DestinationAddress = (byte)targetGnpAddress;
            versionRequest.SequenceNumber = 0;

            GnpPacket responsePacket = GnProtocolHandler.SendGnProtocolPacketAndWaitForResponse(versionRequest);
            return new Version(GnpDataSerializer.DeserializeAsciiString(responsePacket.Data, 1, true));
        }

        /// <summary>
        /// Requests the graphics firmware version from the device
        /// </summary>
        /// <param name="targetGnpAddress">The target GNP address.</param>
        /// <returns>The graphics firmware version on the device</returns>
        public Version GetGraphicsFirmwareVersion(int targetGnpAddress)
        {
            if (!HasGnProtocolSupport)
            {
                throw new InvalidOperationException("GN protocol not supported");
            }

            GnpPacket getCurrentGraphicsVersion = new GnpPacket
            {
                Command = 0x02,
                Type = GnpPacket.PacketType.GnpRead,
                DestinationAddress = (byte)(targetGnpAddress),
                Data = new byte[] { 0x09 },
            };

            GnpPacket responsePacket = GnProtocolHandler.SendGnProtocolPacketAndWaitForResponse(getCurrentGraphicsVersion);
            return new Version(GnpDataSerializer.DeserializeAsciiString(responsePacket.Data, 1, true));
        }

        /// <summary>
        /// Requests the language pack firmware version from the device
        /// </summary>
        /// <param name="targetGnpAddress">The target GNP address.</param>
        /// <returns>The language pack firmware version on the device</returns>
        public Version GetLanguagePackFirmwareVersion(int targetGnpAddress)
        {
            if (!HasGnProtocolSupport)
            {
                throw new InvalidOperationException("GN protocol not supported");
            }

            GnpPacket getCurrentLanguagePackVersion = new GnpPacket
            {
                Command = 0x02,
                Type = GnpPacket.PacketType.GnpRead,
                DestinationAddress = (byte)(targetGnpAddress),
                Data = new byte[] { 0x06 },
            };

            GnpPacket responsePacket = GnProtocolHandler.SendGnProtocolPacketAndWaitForResponse(getCurrentLanguagePackVersion);
            return new Version(GnpDataSerializer.DeserializeAsciiString(responsePacket.Data, 1, true));
        }

        /// <summary>
        /// Requests the tune pack firmware version from the device
        /// </summary>
        /// <param name="targetGnpAddress">The target GNP address.</param>
        /// <returns>The tune pack firmware version on the device</returns>
        public Version GetTunePackFirmwareVersion(int targetGnpAddress)
        {
            if (!HasGnProtocolSupport)
            {
                throw new InvalidOperationException("GN protocol not supported");
            }

            GnpPacket getCurrentTunePackVersion = new GnpPacket
            {
                Command = 0x02,
                Type = GnpPacket.PacketType.GnpRead,
                DestinationAddress = (byte)(targetGnpAddress),
                Data = new byte[] { 0x21 },
            };

            GnpPacket responsePacket = GnProtocolHandler.SendGnProtocolPacketAndWaitForResponse(getCurrentTunePackVersion);
            return new Version(GnpDataSerializer.DeserializeAsciiString(responsePacket.Data, 1, true));
        }

        /// <summary>
        /// Get the device type
        /// </summary>
        /// <param name="majorType">Major type of the device</param>
        /// <param name="identifier">Device id</param>
        /// <param name="targetGnpAddress">The target GNP address.</param>
        public void GetDeviceType(out int majorType, out int identifier, int targetGnpAddress)
        {
            if (!HasGnProtocolSupport)
            {
                throw new InvalidOperationException("GN protocol not supported");
            }

            // Request GNP_IDENT_TYPE
            GnpPacket deviceTypeRequest = GnpCommands.GnpIdentType;
            deviceTypeRequest.DestinationAddress = (byte) targetGnpAddress;
            deviceTypeRequest.SequenceNumber = 0;

            GnpPacket responsePacket = GnProtocolHandler.SendGnProtocolPacketAndWaitForResponse(deviceTypeRequest);
            majorType = responsePacket.Data[2];
            identifier = responsePacket.Data[3];
        }

        /// <summary>
        /// Enters firmware Update Mode.
        /// </summary>
        public virtual void EnterFwUpdateMode()
        {
            switch (FirmwareUpdateModeCommandType)
            {
                case "hid_feature":
                    // E.g. legacy AVRs
                    HidDevice.SetHidButtonOutput(0x0B, 0xFF20, 0xFFF9, true);
                    break;

                case "gnp_write":
                    // Copenhagen AVRs

                    if (!HasGnProtocolSupport)
                    {
                        throw new InvalidOperationException("GN protocol not supported");
                    }

                    GnpPacket dfuRequest1 = new GnpPacket
                    {
                        Command = 0x07,
                        Type = GnpPacket.PacketType.GnpWrite,
                        DestinationAddress = (byte)PrimaryGnpAddress
                    };

                    GnProtocolHandler.SendGnProtocolPacketAndWaitForResponse(dfuRequest1);
                    break;

                case "gnp_event":
                    // Copenhagen AVRs

                    if (!HasGnProtocolSupport)
                    {
                        throw new InvalidOperationException("GN protocol not supported");
                    }

                    GnpPacket dfuRequest2 = new GnpPacket
                    {
                        Command = 0x07,
                        Type = GnpPacket.PacketType.GnpEvent,
                        DestinationAddress = (byte)PrimaryGnpAddress
                    };

                    try
                    {
                        GnProtocolHandler.SendGnProtocolPacket(dfuRequest2);
                    }
                    catch (Exception)
                    {
                        // device reset, normal for GNP_DFU_REQUEST
                    }
                    break;
            }
        }

        /// <summary>
        /// Determines if the headset is docked.
        /// </summary>
        /// <returns><c>true</c> if the headset is docked, otherwise <c>false</c></returns>
        public bool IsHeadsetDocked()
        {
            if (!HasGnProtocolSupport)
            {
                throw new InvalidOperationException("GN protocol not supported");
            }

            GnpPacket docketStatusRequest = new GnpPacket
            {
                Command = 0x0D,
                Type = GnpPacket.PacketType.GnpRead,
                DestinationAddress = (byte)PrimaryGnpAddress,
                Data = new byte[] { 0x1c },
            };

            GnpPacket responsePacket = GnProtocolHandler.SendGnProtocolPacketAndWaitForResponse(docketStatusRequest);
            return responsePacket.Data[1] != 0;
        }

        /// <summary>
        /// Requests the language pack region from the device
        /// </summary>
        /// <param name="targetGnpAddress">The target GNP addless.</param>
        /// <returns>The language pack region on the device</returns>
        public int GetLanguagePackRegion(int targetGnpAddress)
        {
            if (!HasGnProtocolSupport)
            {
                throw new InvalidOperationException("GN protocol not supported");
            }

            GnpPacket getLanguagePackRegionRequest = new GnpPacket
            {
                Command = 0x02,
                Type = GnpPacket.PacketType.GnpRead,
                DestinationAddress = (byte)(targetGnpAddress),
                Data = new byte[] { 0x07 },
            };

            GnpPacket responsePacket = GnProtocolHandler.SendGnProtocolPacketAndWaitForResponse(getLanguagePackRegionRequest);
            return responsePacket.Data[1];
        }

        /// <summary>
        /// Requests the tune pack region from the device
        /// </summary>
        /// <param name="targetGnpAddress">The target GNP addless.</param>
        /// <returns>The tune pack region on the device</returns>
        public int GetTunePackRegion(int targetGnpAddress)
        {
            if (!HasGnProtocolSupport)
            {
                throw new InvalidOperationException("GN protocol not supported");
            }

            GnpPacket getTunePackRegionRequest = new GnpPacket
            {
                Command = 0x02,
                Type = GnpPacket.PacketType.GnpRead,
                DestinationAddress = (byte)(targetGnpAddress),
                Data = new byte[] { 0x22 },
            };

            GnpPacket responsePacket = GnProtocolHandler.SendGnProtocolPacketAndWaitForResponse(getTunePackRegionRequest);
            return responsePacket.Data[1];
        }

        /// <summary>
        /// Requests the language code from the device
        /// </summary>
        /// <param name="targetGnpAddress">The target GNP addless.</param>
        /// <returns>The language code on the device</returns>
        public int GetLanguageCode(int targetGnpAddress)
        {
            if (!HasGnProtocolSupport)
            {
                throw new InvalidOperationException("GN protocol not supported");
            }

            GnpPacket getLanguageCodeRequest = new GnpPacket
            {
                Command = 0x13,
                Type = GnpPacket.PacketType.GnpRead,
                DestinationAddress = (byte)(targetGnpAddress),
                Data = new byte[] { 0x08 },
            };

            GnpPacket responsePacket = GnProtocolHandler.SendGnProtocolPacketAndWaitForResponse(getLanguageCodeRequest);
            return responsePacket.Data[1] + (responsePacket.Data[2] << 8);
        }

        /// <summary>
        /// Requests the Value and Service pack from the device 
        /// </summary>
        /// <param name="targetGnpAddress">The target GNP address.</param>
        /// <returns>The Value and Service pack or string.empty</returns>
        public string GetValueAndServicePackString(int targetGnpAddress)
        {
            if (!HasGnProtocolSupport)
            {
                throw new InvalidOperationException("GN protocol not supported");
            }

            GnpPacket deviceVersionRequest = new GnpPacket
            {
                Command = 0x02,
                DestinationAddress = (byte)targetGnpAddress,
                Type = GnpPacket.PacketType.GnpRead,
                Data = new byte[] { 0x0E },
            };

            GnpPacket deviceVersionResponse = GnProtocolHandler.SendGnProtocolPacketAndWaitForResponse(deviceVersionRequest);
            if (deviceVersionResponse.Data != null && deviceVersionResponse.Data.Length > 2)
            {
                var conditionalString = new System.Text.StringBuilder();
                var valuePack = deviceVersionResponse.Data[1];
                var servicePack = deviceVersionResponse.Data[2];
                var quickFix = deviceVersionResponse.Data.Length > 3 ? deviceVersionResponse.Data[3] : (byte)0;

                if (valuePack != 0)
                {
                    conditionalString.AppendFormat("Value Pack {0}", valuePack);
                }

                if (servicePack != 0)
                {
                    if (valuePack != 0)
                    {
                        conditionalString.Append(", ");
                    }

                    conditionalString.AppendFormat("Service Pack {0}", servicePack);
                }

                if (quickFix != 0)
                {
                    conditionalString.AppendFormat(" Quick Fix {0}", quickFix);
                }

                return conditionalString.ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Sends a GNP read packet
        /// </summary>
        /// <param name="targetGnpAddress">The target GNP address.</param>
        /// <param name="command">The GNP command.</param>
        /// <param name="data">The data to send.</param>
        /// <returns>The GNP response data.</returns>
        public byte[] SendGnpReadPacket(int targetGnpAddress, int command, byte[] data)
        {
            if (!HasGnProtocolSupport)
            {
                throw new InvalidOperationException("GN protocol not supported");
            }

            GnpPacket packet = new GnpPacket
            {
                DestinationAddress = (byte)targetGnpAddress,
                Type = GnpPacket.PacketType.GnpRead,
                Command = (byte) command,
            };

            if (data != null && data.Length != 0)
            {
                // Add data to packet.
                packet.Data = new byte[data.Length];
                Array.Copy(data, packet.Data, data.Length);
            }

            GnpPacket responsePacket = GnProtocolHandler.SendGnProtocolPacketAndWaitForResponse(packet);
            return responsePacket.Data;
        }


        /// <summary>
        /// Sends a GNP write packet
        /// </summary>
        /// <param name="targetGnpAddress">The target GNP address.</param>
        /// <param name="command">The GNP command.</param>
        /// <param name="data">The data to send.</param>
        public void SendGnpWritePacket(int targetGnpAddress, int command, byte[] data)
        {
            if (!HasGnProtocolSupport)
            {
                throw new InvalidOperationException("GN protocol not supported");
            }

            GnpPacket packet = new GnpPacket
            {
                DestinationAddress = (byte)targetGnpAddress,
                Type = GnpPacket.PacketType.GnpWrite,
                Command = (byte) command
            };

            if (data != null && data.Length != 0)
            {
                // Add data to packet.
                packet.Data = new byte[data.Length];
                Array.Copy(data, packet.Data, data.Length);
            }

            GnProtocolHandler.SendGnProtocolPacketAndWaitForResponse(packet);
        }

        /// <summary>
        /// Sends a GNP event packet (there will be no response packet).
        /// </summary>
        /// <param name="targetGnpAddress">The target GNP address.</param>
        /// <param name="command">The GNP command.</param>
        /// <param name="data">The data to send.</param>
        public void SendGnpEventPacket(int targetGnpAddress, int command, byte[] data)
        {
            if (!HasGnProtocolSupport)
            {
                throw new InvalidOperationException("GN protocol not supported");
            }

            GnpPacket packet = new GnpPacket
            {
                DestinationAddress = (byte)targetGnpAddress,
                Type = GnpPacket.PacketType.GnpEvent,
                Command = (byte)command
            };

            if (data != null && data.Length != 0)
            {
                // Add data to packet.
                packet.Data = new byte[data.Length];
                Array.Copy(data, packet.Data, data.Length);
            }

            GnProtocolHandler.SendGnProtocolPacket(packet);
        }


        /// <summary>
        /// When a MMI Event packet has been received
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="gnProtocolPacketInputEventArgs">The <see cref="GnProtocolPacketInputEventArgs"/> instance containing the event data.</param>
        private void OnGnProtocolEventPacketReceived(object sender, GnProtocolPacketInputEventArgs gnProtocolPacketInputEventArgs)
        {
            if (GnpEventDataReceived != null)
            {
                GnpInputEventArgs gnpInputEventArgs = new GnpInputEventArgs
                {
                    Command = gnProtocolPacketInputEventArgs.Packet.Command,
                    Data = gnProtocolPacketInputEventArgs.Packet.Data
                };
                GnpEventDataReceived(this, gnpInputEventArgs);
            }
        }

        /// <summary>
        /// When the device has been removed
        /// </summary>
        private void OnDeviceRemoved(object sender, EventArgs e)
        {
            if (DeviceRemoved != null)
            {
                DeviceRemoved(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object" />, is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object" /> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="System.Object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            var other = obj as FwuDevice;
            return other != null && HidDevice.Equals(other.HidDevice);
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
        /// </returns>
        public override int GetHashCode()
        {
            return HidDevice.GetHashCode();
        }


        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            if (GnProtocolHandler!=null)
            {
                GnProtocolHandler.GnProtocolEventPacketReceived -= OnGnProtocolEventPacketReceived;
                gnpCollection.DeviceRemoved -= OnDeviceRemoved;
                GnProtocolHandler.Dispose();
                GnProtocolHandler = null;
            }

            if (HidDevice!=null)
            {
                HidDevice.Dispose();
                HidDevice = null;
            }
        }
    }
}
