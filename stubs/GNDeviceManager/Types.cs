// STAND-IN (see DeviceManager.cs): the value types, parameter description, change event and
// errors of the device manager library, as 026_MelbeTra uses them.
using System;

namespace GNDeviceManager
{
    public enum DataType
    {
        VOID,
        BOOL,
        INTEGER,
        STRING,
        BINARY
    }

    public enum AccessMode
    {
        NO_ACCESS,
        READ_ONLY,
        READ_WRITE,
        WRITE_ONLY
    }

    public struct ParameterAttributes
    {
        public int id;
        public string name;
        public DataType dataType;
        public AccessMode access;
        public bool isAbsolute;
        public bool isSetting;
        public bool isEvent;
        public bool requiresConfigMode;
        public int targetGnpAddress;
    }

    public class EventParameterChangedEventArgs : EventArgs
    {
        public int parameterId;
        public string parameterName;
        public bool isAbsolute;
        public object newValue;
    }

    public class DeviceException : ApplicationException
    {
        public DeviceException(string message) : base(message)
        {
        }
    }

    public class ParameterException : DeviceException
    {
        public ParameterException(int parameterId, string message) : base(message)
        {
            ParameterId = parameterId;
        }

        public int ParameterId { get; private set; }
    }

    public class UnsupportedParameterException : ParameterException
    {
        public UnsupportedParameterException(int parameterId, string message) : base(parameterId, message) { }
    }

    public class ParameterTypeMismatchException : ParameterException
    {
        public ParameterTypeMismatchException(int parameterId, string message) : base(parameterId, message) { }
    }

    public class ParameterAccessViolationException : ParameterException
    {
        public ParameterAccessViolationException(int parameterId, string message) : base(parameterId, message) { }
    }

    public class DeviceBusyException : DeviceException
    {
        public DeviceBusyException(string message) : base(message) { }
    }

    public class DeviceTransferErrorException : DeviceException
    {
        public DeviceTransferErrorException(string message) : base(message) { }
    }

    public class DeviceTimeoutException : DeviceException
    {
        public DeviceTimeoutException(string message) : base(message) { }
    }

    public class DeviceDetachedException : DeviceException
    {
        public DeviceDetachedException(string message) : base(message) { }
    }

    public class DeviceAccessDeniedException : DeviceException
    {
        public DeviceAccessDeniedException(string message) : base(message) { }
    }
}
