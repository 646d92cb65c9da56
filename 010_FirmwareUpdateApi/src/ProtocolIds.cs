namespace CsrCapled
{
    /// <summary>The firmware update protocol of a device, as the device database and the adapters give it.</summary>
    public enum FirmwareUpdateProtocolId
    {
        Csr = 1,
        Sysalor = 2,
        StmOld = 3,
        SygmaStm = 4,
        CphAdvance = 5,
        Trident = 6,
        Ota = 7,
        UsbOta = 8,
        XtremeMobility = 9,
        CsrStm = 10
    }
}

namespace CsrCapledGnp
{
    /// <summary>GN protocol unit addresses of the over-the-air transports.</summary>
    public enum VendorId : ushort
    {
        CsrAsynchronous = 0x20,
        UsbOtaTransport = 0x21
    }
}
