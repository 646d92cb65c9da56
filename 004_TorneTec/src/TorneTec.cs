namespace TorneTec
{
    // Possible PS key IDs to used in reading and writing commands
    public enum PS_KEY_ID
    {
        PS_KEY_ID_BD_ADDR = 0x0001,             // BD Address
        PS_KEY_ID_SERIAL_NUMBER = 0x02C3,
        PS_KEY_INITIAL_BOOTMODE = 0x03CD,       // Initial bootmode selector
    }

    // Possible return codes
    public enum ReturnCode
    {
        OK = 0,
        NOT_OPENED,
        ALREADY_OPEN,
        OPEN_FAILED,
        READ_FAILED,
        WRITE_FAILED,
        CLEAR_FAILED,
        MAX_LENGTH_EXCEEDED,
    }
}
