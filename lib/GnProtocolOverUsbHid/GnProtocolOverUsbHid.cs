/*
 * Carries GN protocol packets over a HID device's vendor collection and pairs each response with
 * the request waiting for it. A sender takes a sequence number, registers a PendingRequest under
 * the shared lock, writes the packet and blocks on the request's event. OnInputReport decodes each
 * report, raises event packets, and hands a matching response to its waiter. Removal or Dispose
 * sets the removed flag and wakes every waiter with no response. Those waits then end in
 * DeviceRemovedException, and later writes fail at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GnProtocol;
using UsbHidDeviceInterface;

namespace GnProtocolOverUsbHid
{
    /// <summary>
    /// The GN protocol over the vendor-defined collection (usage page 0xFF00) of a HID device. Each
    /// request gets the next sequence number and waits for the response that carries it; event
    /// packets from the device are raised as events.
    /// </summary>
    public class GnProtocolOverUsbHid : IGnProtocol
    {
        public const int GnProtocolUsagePage = 0xFF00;
        /// <summary>
        /// How long a sender blocks for its response before a TimeoutException is thrown.
        /// </summary>
        public const int ResponseTimeoutMilliseconds = 2000;

        /// <summary>
        /// Guards lastSequenceNumber, pendingRequests and removed, which senders and the report
        /// handler share.
        /// </summary>
        private readonly object sync = new object();
        private readonly ITopLevelCollection collection;
        /// <summary>
        /// Keyed by sequence number. An entry lives from just before its packet is written until
        /// its sender returns.
        /// </summary>
        private readonly Dictionary<byte, PendingRequest> pendingRequests = new Dictionary<byte, PendingRequest>();
        private byte lastSequenceNumber;
        private bool removed;

        public GnProtocolOverUsbHid(IUsbHidDevice usbHidDevice)
        {
            // Only the first collection whose main usage page is 0xFF00 is used.
            collection = usbHidDevice.TopLevelCollections.FirstOrDefault(c => c.MainUsagePage == GnProtocolUsagePage);
            if (collection == null)
            {
                throw new ArgumentException(usbHidDevice.Name + " has no GN protocol interface");
            }
            // The handlers are attached before Open, so reports that arrive as soon as the
            // collection opens are handled.
            collection.InputReportReceived += OnInputReport;
            collection.DeviceRemoved += OnDeviceRemoved;
            collection.Open();
        }

        public event EventHandler<GnProtocolPacketInputEventArgs> GnProtocolEventPacketReceived;

        public void SendGnProtocolPacket(GnpPacket packet)
        {
            lock (sync)
            {
                // The caller's packet is left unchanged, and the copy carries the number. No entry
                // is registered, so OnInputReport drops any response to this packet.
                Write(Copy(packet, NextSequenceNumber()));
            }
        }

        public GnpPacket SendGnProtocolPacketAndWaitForResponse(GnpPacket packet)
        {
            var pending = new PendingRequest(packet);
            byte sequenceNumber;
            lock (sync)
            {
                sequenceNumber = NextSequenceNumber();
                // The request is registered before the write, so a response that arrives before
                // Wait starts still finds it.
                pendingRequests[sequenceNumber] = pending;
            }
            try
            {
                Write(Copy(packet, sequenceNumber));
                // The wait runs outside the lock, so OnInputReport can take the lock to hand over
                // the response.
                if (!pending.Answered.Wait(ResponseTimeoutMilliseconds))
                {
                    throw new TimeoutException(string.Format("No response to GN protocol command 0x{0:X2} from address {1}", packet.Command, packet.DestinationAddress));
                }
                // Answered is set without a Response only by FailPendingRequests.
                if (pending.Response == null)
                {
                    throw new DeviceRemovedException("The device was removed while waiting for a response");
                }
                return pending.Response;
            }
            finally
            {
                lock (sync)
                {
                    // The entry is removed on every outcome (success, timeout or exception), so
                    // its number is free again when the counter wraps.
                    pendingRequests.Remove(sequenceNumber);
                }
            }
        }

        public void Dispose()
        {
            collection.InputReportReceived -= OnInputReport;
            collection.DeviceRemoved -= OnDeviceRemoved;
            // Wakes every waiting sender, which then throws DeviceRemovedException.
            FailPendingRequests();
        }

        private byte NextSequenceNumber()
        {
            // 0 is left to the device's own event packets.
            lastSequenceNumber = (byte)(lastSequenceNumber == byte.MaxValue ? 1 : lastSequenceNumber + 1);
            return lastSequenceNumber;
        }

        private void Write(GnpPacket packet)
        {
            // Once removal or Dispose sets this flag, every send fails here without touching the
            // device.
            if (removed)
            {
                throw new DeviceRemovedException("The device has been removed");
            }
            try
            {
                collection.WriteOutputReport(packet.Serialize());
            }
            catch (IOException e)
            {
                // A failed write is reported as removal and keeps the IO message.
                throw new DeviceRemovedException(e.Message);
            }
        }

        private static GnpPacket Copy(GnpPacket packet, byte sequenceNumber)
        {
            // Data keeps the same array reference as the caller's packet.
            return new GnpPacket
            {
                DestinationAddress = packet.DestinationAddress,
                Type = packet.Type,
                Command = packet.Command,
                SequenceNumber = sequenceNumber,
                Data = packet.Data
            };
        }

        private void OnInputReport(object sender, HidInputReportEventArgs e)
        {
            GnpPacket packet;
            try
            {
                // Reports that do not parse as a packet are ignored.
                packet = GnpPacket.Deserialize(e.Report);
            }
            catch (FormatException)
            {
                return;
            }

            if (packet.Type == GnpPacket.PacketType.Event)
            {
                // Event packets are raised whatever their sequence number and are never matched to
                // a request. The handlers run outside the lock.
                GnProtocolEventPacketReceived?.Invoke(this, new GnProtocolPacketInputEventArgs(packet));
                return;
            }

            PendingRequest pending;
            lock (sync)
            {
                // A response with no waiting request, or one whose command, address or value id
                // differs, is dropped.
                if (!pendingRequests.TryGetValue(packet.SequenceNumber, out pending) || !pending.IsAnsweredBy(packet))
                {
                    return;
                }
            }
            // Response is set before Answered, so the woken sender sees it.
            pending.Response = packet;
            pending.Answered.Set();
        }

        private void OnDeviceRemoved(object sender, EventArgs e)
        {
            FailPendingRequests();
        }

        private void FailPendingRequests()
        {
            lock (sync)
            {
                removed = true;
                // This only wakes the waiters; each one removes its own entry in its finally
                // block.
                foreach (var pending in pendingRequests.Values)
                {
                    pending.Answered.Set();
                }
            }
        }

        /// <summary>
        /// A request waiting for its response: the response of the same sequence number, unit,
        /// command and value id (other users of the same device have sequence numbers of their own).
        /// </summary>
        private class PendingRequest
        {
            private readonly GnpPacket request;

            public PendingRequest(GnpPacket request)
            {
                this.request = request;
                // The event stays unset until the response or a failure arrives.
                Answered = new ManualResetEventSlim();
            }

            public ManualResetEventSlim Answered { get; private set; }
            public GnpPacket Response { get; set; }

            public bool IsAnsweredBy(GnpPacket response)
            {
                // A request with no data matches any response data. Otherwise the response's first
                // byte must equal the request's value id: a read of 0x0C is not answered by data
                // that starts with 0x0D.
                return response.Command == request.Command
                    && response.DestinationAddress == request.DestinationAddress
                    && (request.Data == null || request.Data.Length == 0 || (response.Data.Length > 0 && response.Data[0] == request.Data[0]));
            }
        }
    }
}
