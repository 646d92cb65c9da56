using System;

namespace GnProtocol
{
    /// <summary>The GN protocol spoken with one device (and the units behind it, by address).</summary>
    public interface IGnProtocol : IDisposable
    {
        /// <summary>Raised for each event packet the device sends; the sender is this protocol.</summary>
        event EventHandler<GnProtocolPacketInputEventArgs> GnProtocolEventPacketReceived;

        /// <summary>Sends a packet that gets no response (an event).</summary>
        void SendGnProtocolPacket(GnpPacket packet);

        /// <summary>
        /// Sends a request and waits for the response with its sequence number. Throws
        /// TimeoutException when the device does not answer in time, and DeviceRemovedException when
        /// the device goes away first.
        /// </summary>
        GnpPacket SendGnProtocolPacketAndWaitForResponse(GnpPacket packet);
    }

    public class GnProtocolPacketInputEventArgs : EventArgs
    {
        public GnProtocolPacketInputEventArgs(GnpPacket packet)
        {
            Packet = packet;
        }

        public GnpPacket Packet { get; private set; }
    }

    /// <summary>The device was removed while it was being talked to.</summary>
    public class DeviceRemovedException : Exception
    {
        public DeviceRemovedException(string message) : base(message)
        {
        }
    }
}
