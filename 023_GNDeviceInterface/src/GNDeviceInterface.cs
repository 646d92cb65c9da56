/*
 * Exposes a callback-driven USB device API in which each public command forwards to one private
 * GNDeviceEvent instance and translates its GN_HID_USB_RetCode_t result into a GN_USB_RetCode
 * value. A constructor first copies the caller's handler delegates and the two timeouts into
 * public fields. It then builds that GNDeviceEvent, handing it this object along with the scanner
 * flag and the timeout values. Commands that carry a byte payload copy it into unmanaged memory,
 * pass a pointer down, and free the memory once the call returns. Several commands first ask
 * GN_USB_IsGnProtocolSupported about the device and stop early when it reports no support, and
 * Dispose hands cleanup to DeallocateGNDeviceEvent.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

public partial class GNDeviceInterface : IDisposable
{
    /// <summary>
    /// Handler for device-attached notifications. It is a public field, so any holder of this
    /// instance can replace it after construction. GNDeviceEvent receives this instance at
    /// construction and so can reach the field from there.
    /// </summary>
    public GN_USB_DeviceAttachedDel GN_USB_DeviceAttached;
    /// <summary>
    /// Handler for device-removed notifications. It is set by every constructor, including the
    /// two-handler one, which leaves all other handlers null.
    /// </summary>
    public GN_USB_DeviceRemovedDel GN_USB_DeviceRemoved;
    /// <summary>
    /// Handler for button usages. The two-handler constructor sets it to null, so code that invokes
    /// it has to allow for a null delegate.
    /// </summary>
    public GN_USB_InputButtonDataDel GN_USB_InputButtonData;
    /// <summary>
    /// Handler for single input values. Like the button handler, it is null after the two-handler
    /// constructor.
    /// </summary>
    public GN_USB_InputValueDataDel GN_USB_InputValueData;
    /// <summary>
    /// Handler for input value arrays. The two-handler constructor also sets this one to null.
    /// </summary>
    public GN_USB_InputValueArrDataDel GN_USB_InputValueArrData;
    /// <summary>
    /// Handler for streamed protocol input. Only the full constructor and the six-handler
    /// constructor fill it; the two-handler and five-handler constructors set it to null.
    /// </summary>
    public GN_USB_ProtocolInputDataDel GN_USB_ProtocolInputData;
    
    /// <summary>
    /// Write timeout as given to the constructor, or 1500 from every constructor that takes no
    /// timeout arguments. The int is also passed by value to GNDeviceEvent, so assigning this field
    /// later does not change the number that constructor call received.
    /// </summary>
    public int m_writeFileTimeout;
    /// <summary>
    /// Read timeout as given to the constructor, or 8000 from the constructors without timeout
    /// arguments. As with the write timeout, GNDeviceEvent got a copy of the value at construction,
    /// not a link to this field.
    /// </summary>
    public int m_readFileTimeout;

    #region public methods
    ////////////////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>   Initializes the Device Event Detection. </summary>
    ///
    ///
    /// <param name="startDeviceScannerThread">  
    ///     if this parameter equals true, the free threaded USB device scanner will start.  Otherwise
    ///     it won't start, and the device scanning should be done manually if desired.
    /// </param>
    ///
    /// <param name="deviceAttachedHandler">         
    ///     callback function for detected attached USB devices.  
    /// </param>
    /// <param name="deviceRemovedHandler">          
    ///     callback function for detected removed USB devices.  
    /// </param>
    /// <param name="inputButtonDataHandler">        
    ///     callback function for detected Input Button usage. This function also serves for Call
    ///     Control usages. 
    /// </param>
    /// <param name="inputValueDataHandler">         
    ///     callback function for detected Input Value usage (single value). Please look at the
    ///     specific device manual to see what Input Value is supported for a dedicated product 
    /// </param>
    /// <param name="inputValueArrDataHandler">      
    ///     callback function for detected Input Array usage (several values). Please look at the
    ///     specific device manual to see what Input Value is supported for a dedicated product 
    /// </param>
    /// <param name="protocolInputDataHandler">      
    ///     callback function that streams input data belonging to the DRANOZA proprietary protocol.
    /// </param>
    /// <param name="writeFileTimeout">              
    ///     time to wait before timeout for write to file. Read/Write timeout can be set individually if
    ///     the default setting isn't suitable 
    /// </param>
    /// <param name="readFileTimeout">               
    ///     time to wait before timeout for read from file. Read/Write timeout can be set
    ///     individually if the default setting isn't suitable 
    /// </param>
    ////////////////////////////////////////////////////////////////////////////////////////////////////
    public unsafe GNDeviceInterface(bool startDeviceScannerThread,
        GN_USB_DeviceAttachedDel deviceAttachedHandler,
        GN_USB_DeviceRemovedDel deviceRemovedHandler,
        GN_USB_InputButtonDataDel inputButtonDataHandler,
        GN_USB_InputValueDataDel inputValueDataHandler,
        GN_USB_InputValueArrDataDel inputValueArrDataHandler,
        GN_USB_ProtocolInputDataDel protocolInputDataHandler,
        int writeFileTimeout,
        int readFileTimeout)
    {
        // The handler fields are filled before GNDeviceEvent is created. They therefore already
        // hold the caller's delegates at the moment the event layer receives this instance and, if
        // requested, its scanner is started.
        GN_USB_DeviceAttached = deviceAttachedHandler;
        GN_USB_DeviceRemoved = deviceRemovedHandler;
        GN_USB_InputButtonData = inputButtonDataHandler;
        GN_USB_InputValueData = inputValueDataHandler;
        GN_USB_InputValueArrData = inputValueArrDataHandler;
        GN_USB_ProtocolInputData = protocolInputDataHandler;
        // The timeouts are kept in public fields for callers to read back; the event layer is
        // given the constructor arguments directly on the next step.
        m_writeFileTimeout = writeFileTimeout;
        m_readFileTimeout = readFileTimeout;

        // Creates the single event layer that every command below forwards to. Passing this gives
        // it a back-reference to the handler fields, and startDeviceScannerThread is passed
        // through unchanged. This is the only constructor that can pass false there, leaving
        // device scanning to the caller.
        m_GNDeviceEvent = new GNDeviceEvent(this, startDeviceScannerThread, writeFileTimeout, readFileTimeout);
    }
    

    /// <summary>
    /// Minimal constructor for callers that only need attach and remove notifications. It always
    /// starts the scanner and uses the 1500 and 8000 default timeouts.
    /// </summary>
    public unsafe GNDeviceInterface(
        GN_USB_DeviceAttachedDel deviceAttachedHandler,
        GN_USB_DeviceRemovedDel deviceRemovedHandler)
    {
        GN_USB_DeviceAttached = deviceAttachedHandler;
        GN_USB_DeviceRemoved = deviceRemovedHandler;

        // Input and protocol handlers are set to null explicitly, so the fields read null rather
        // than holding anything left from another path.
        GN_USB_InputButtonData = null;
        GN_USB_InputValueData = null;
        GN_USB_InputValueArrData = null;
        GN_USB_ProtocolInputData = null;
        // These defaults are repeated as literals in the GNDeviceEvent call below and in the other
        // two short constructors. Changing a default means changing every copy, or the fields and
        // the event layer will hold different numbers.
        m_writeFileTimeout = 1500;
        m_readFileTimeout = 8000;
     
        // Passes true, so the scanner thread starts with no way to opt out through this overload.
        m_GNDeviceEvent = new GNDeviceEvent(this, true, 1500, 8000);     
    }

    /// <summary>
    /// Five-handler constructor: attach, remove and the three input handlers are taken from the
    /// caller, while the protocol stream handler stays null.
    /// </summary>
    public unsafe GNDeviceInterface(
        GN_USB_DeviceAttachedDel deviceAttachedHandler,
        GN_USB_DeviceRemovedDel deviceRemovedHandler,
        GN_USB_InputButtonDataDel inputButtonDataHandler,
        GN_USB_InputValueDataDel inputValueDataHandler,
        GN_USB_InputValueArrDataDel inputValueArrDataHandler)
    {
        GN_USB_DeviceAttached = deviceAttachedHandler;
        GN_USB_DeviceRemoved = deviceRemovedHandler;
        GN_USB_InputButtonData = inputButtonDataHandler;
        GN_USB_InputValueData = inputValueDataHandler;
        GN_USB_InputValueArrData = inputValueArrDataHandler;

        // Only the protocol stream handler is left unset here; protocol input therefore has no
        // receiver unless the field is assigned later.
        GN_USB_ProtocolInputData = null;
        m_writeFileTimeout = 1500;
        m_readFileTimeout = 8000;
        
        // Same event-layer setup as the minimal constructor: scanner on, write 1500, read 8000.
        m_GNDeviceEvent = new GNDeviceEvent(this, true, 1500, 8000);     
    }


    /// <summary>
    /// Six-handler constructor: every handler is supplied, but the timeouts and the scanner flag
    /// are fixed to the defaults.
    /// </summary>
    public unsafe GNDeviceInterface(
        GN_USB_DeviceAttachedDel deviceAttachedHandler,
        GN_USB_DeviceRemovedDel deviceRemovedHandler,
        GN_USB_InputButtonDataDel inputButtonDataHandler,
        GN_USB_InputValueDataDel inputValueDataHandler,
        GN_USB_InputValueArrDataDel inputValueArrDataHandler,
        GN_USB_ProtocolInputDataDel protocolInputDataHandler)
    {
        GN_USB_DeviceAttached = deviceAttachedHandler;
        GN_USB_DeviceRemoved = deviceRemovedHandler;
        GN_USB_InputButtonData = inputButtonDataHandler;
        GN_USB_InputValueData = inputValueDataHandler;
        GN_USB_InputValueArrData = inputValueArrDataHandler;
        GN_USB_ProtocolInputData = protocolInputDataHandler;
        // The default timeouts are again written both to the fields and, separately, as literals
        // in the GNDeviceEvent call.
        m_writeFileTimeout = 1500;
        m_readFileTimeout = 8000;

        // Event layer with scanner on and default timeouts. Only the full constructor can change
        // these values.
        m_GNDeviceEvent = new GNDeviceEvent(this, true, 1500, 8000);     
    }


    ////////////////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>   Writes a file block. </summary>
    ///
    ///
    /// <param name="deviceID">         
    ///     Handle to the device, provided in the device detection callback function. 
    /// </param>
    /// <param name="fileData">         
    ///     data byte array to send to device
    /// </param>
    /// <param name="fileDataLength">    
    ///     number of bytes to send
    /// </param>
    ///
    /// <returns>   
    ///     GN_USB_RetCode.ReturnOk at success. Please check GN_USB_RetCode enum for all error codes.
    /// </returns>
    ////////////////////////////////////////////////////////////////////////////////////////////////////
    public unsafe GN_USB_RetCode GN_USB_WriteFileBlock(UInt16 deviceID, Byte[] fileData,
                                                        Byte fileDataLength)
    {
        // Holds the raw result of the event layer before it is mapped to the public enum.
        GN_HID_USB_RetCode_t writeRetCode;

        // A null fileData throws NullReferenceException here, before any unmanaged memory is
        // allocated.
        int sizeOfBuf = fileData.Length;
        int writeCounter;
        // Sends no more bytes than the array holds. For example, a 10-byte array with
        // fileDataLength 64 sends 10 bytes, while a 300-byte array with fileDataLength 200 sends
        // 200.
        if (sizeOfBuf < fileDataLength)
        {
            // The cast is to int from an int and changes nothing. This branch is taken only when
            // the array is shorter than fileDataLength, so the count is below 256.
            writeCounter = (int)sizeOfBuf;
        }
        else
        {
            writeCounter = fileDataLength;
        }
        // The narrowing is lossless on both branches. Either the count is fileDataLength, which is
        // already a Byte, or it is an array length smaller than that Byte, so it never exceeds
        // 255.
        Byte bytesToWrite = (Byte)writeCounter;
        // The event layer takes a byte pointer, so the bytes are placed in unmanaged memory, which
        // the garbage collector does not move, rather than handing over the managed array.
        byte* fileDataBytes = (byte*)Marshal.AllocHGlobal(bytesToWrite);
        IntPtr ip = new IntPtr(fileDataBytes);
        // Copies exactly bytesToWrite bytes from the start of the array; any bytes after that
        // count are not sent.
        System.Runtime.InteropServices.Marshal.Copy(fileData, 0, ip, bytesToWrite);

        // The argument order here is pointer then length, unlike GN_USB_WriteProtocolData, which
        // passes length then pointer to its event-layer call.
        writeRetCode = m_GNDeviceEvent.GN_USB_WriteFileBlock(deviceID, fileDataBytes, bytesToWrite); 

        // The buffer is released as soon as the call returns, so the event layer has to be
        // finished with the pointer by then and cannot keep it for later use.
        Marshal.FreeHGlobal(ip);

        GN_USB_RetCode returnCode;
        // Maps each event-layer code to the public code of the same meaning. The same table is
        // written out in every command and in ConvertErrorCode, so adding or changing a code means
        // editing each copy.
        switch (writeRetCode)
        {
            // The source member is spelled ReturnOK and the target ReturnOk, so a case-sensitive
            // name lookup such as Enum.Parse would not match them; the switch maps the pair
            // explicitly.
            case GN_HID_USB_RetCode_t.ReturnOK:
                returnCode = GN_USB_RetCode.ReturnOk;
                break;
            case GN_HID_USB_RetCode_t.DeviceBusy:
                returnCode = GN_USB_RetCode.DeviceBusy;
                break;
            case GN_HID_USB_RetCode_t.DeviceUnknown:
                returnCode = GN_USB_RetCode.DeviceUnknown;
                break;
            case GN_HID_USB_RetCode_t.DeviceInvalid:
                returnCode = GN_USB_RetCode.DeviceInvalid;
                break;
            case GN_HID_USB_RetCode_t.DeviceTimeout:
                returnCode = GN_USB_RetCode.DeviceTimeout;
                break;
            case GN_HID_USB_RetCode_t.FilenameInvalid:
                returnCode = GN_USB_RetCode.FilenameInvalid;
                break;
            case GN_HID_USB_RetCode_t.FileNotFound:
                returnCode = GN_USB_RetCode.FileNotFound;
                break;
            case GN_HID_USB_RetCode_t.TransferOngoing:
                returnCode = GN_USB_RetCode.TransferOngoing;
                break;
            case GN_HID_USB_RetCode_t.TransferFinished:
                returnCode = GN_USB_RetCode.TransferFinished;
                break;
            case GN_HID_USB_RetCode_t.TransferError:
                returnCode = GN_USB_RetCode.TransferError;
                break;
            case GN_HID_USB_RetCode_t.TransferCanceled:
                returnCode = GN_USB_RetCode.TransferCanceled;
                break;
            case GN_HID_USB_RetCode_t.DeviceAccessDenied:
                returnCode = GN_USB_RetCode.DeviceAccessDenied;
                break;
            case GN_HID_USB_RetCode_t.DeviceIllegalAddress:
                returnCode = GN_USB_RetCode.DeviceIllegalAddress;
                break;
            case GN_HID_USB_RetCode_t.UnknownCommand:
                returnCode = GN_USB_RetCode.UnknownCommand;
                break;
            case GN_HID_USB_RetCode_t.MaxDevicesReached:
                returnCode = GN_USB_RetCode.MaxDevicesReached;
                break;
            case GN_HID_USB_RetCode_t.DeviceAlreadyExists:
                returnCode = GN_USB_RetCode.DeviceAlreadyExists;
                break;
            // Any value not among the sixteen listed cases, such as an integer cast to the enum,
            // becomes DeviceUnknown. A caller therefore cannot tell an unmapped result from a real
            // DeviceUnknown.
            default:
                returnCode = GN_USB_RetCode.DeviceUnknown;
                break;
        }

        // The public code goes back to the caller; no exception is raised for any of the failure
        // codes.
        return returnCode;
    }

    ////////////////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>   Cancel ongoing file transfers. </summary>
    ///
    ///
    /// <param name="deviceID">         
    ///     Handle to the device, provided in the device detection callback function.
    /// </param>
    ///
    /// <returns>   
    ///     GN_USB_RetCode.ReturnOk at success. Please check GN_USB_RetCode enum for all error codes.       
    /// </returns>
    ////////////////////////////////////////////////////////////////////////////////////////////////////
    public unsafe GN_USB_RetCode GN_USB_CancelReadWriteReq(UInt16 deviceID)
    {
        // Forwards the cancel request unchanged. This command has no protocol-support check, so it
        // reaches the event layer for any device ID.
        GN_HID_USB_RetCode_t hidRetCode = m_GNDeviceEvent.GN_USB_CancelReadWriteReq(deviceID);

        GN_USB_RetCode returnCode;
        // Same translation table as the write path; unlisted results again become DeviceUnknown.
        switch (hidRetCode)
        {
            case GN_HID_USB_RetCode_t.ReturnOK:
                returnCode = GN_USB_RetCode.ReturnOk;
                break;
            case GN_HID_USB_RetCode_t.DeviceBusy:
                returnCode = GN_USB_RetCode.DeviceBusy;
                break;
            case GN_HID_USB_RetCode_t.DeviceUnknown:
                returnCode = GN_USB_RetCode.DeviceUnknown;
                break;
            case GN_HID_USB_RetCode_t.DeviceInvalid:
                returnCode = GN_USB_RetCode.DeviceInvalid;
                break;
            case GN_HID_USB_RetCode_t.DeviceTimeout:
                returnCode = GN_USB_RetCode.DeviceTimeout;
                break;
            case GN_HID_USB_RetCode_t.FilenameInvalid:
                returnCode = GN_USB_RetCode.FilenameInvalid;
                break;
            case GN_HID_USB_RetCode_t.FileNotFound:
                returnCode = GN_USB_RetCode.FileNotFound;
                break;
            case GN_HID_USB_RetCode_t.TransferOngoing:
                returnCode = GN_USB_RetCode.TransferOngoing;
                break;
            case GN_HID_USB_RetCode_t.TransferFinished:
                returnCode = GN_USB_RetCode.TransferFinished;
                break;
            case GN_HID_USB_RetCode_t.TransferError:
                returnCode = GN_USB_RetCode.TransferError;
                break;
            case GN_HID_USB_RetCode_t.TransferCanceled:
                returnCode = GN_USB_RetCode.TransferCanceled;
                break;
            case GN_HID_USB_RetCode_t.DeviceAccessDenied:
                returnCode = GN_USB_RetCode.DeviceAccessDenied;
                break;
            case GN_HID_USB_RetCode_t.DeviceIllegalAddress:
                returnCode = GN_USB_RetCode.DeviceIllegalAddress;
                break;
            case GN_HID_USB_RetCode_t.UnknownCommand:
                returnCode = GN_USB_RetCode.UnknownCommand;
                break;
            case GN_HID_USB_RetCode_t.MaxDevicesReached:
                returnCode = GN_USB_RetCode.MaxDevicesReached;
                break;
            case GN_HID_USB_RetCode_t.DeviceAlreadyExists:
                returnCode = GN_USB_RetCode.DeviceAlreadyExists;
                break;
            // Unrecognised cancel results fall through to DeviceUnknown, the same fallback used by
            // every command.
            default:
                returnCode = GN_USB_RetCode.DeviceUnknown;
                break;
        }

        return returnCode;
    }

    ////////////////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>   Resets the communication state between host and device. </summary>
    ///
    ///
    /// <param name="deviceID">         
    ///     Handle to the device, provided in the device detection callback function. 
    /// </param>
    ///
    /// <returns>   
    ///     GN_USB_RetCode.ReturnOk at success. Please check GN_USB_RetCode enum for all error codes.
    /// </returns>
    ////////////////////////////////////////////////////////////////////////////////////////////////////
    public unsafe GN_USB_RetCode GN_USB_ResetComState(UInt16 deviceID)
    {
        // Forwards the reset with no protocol-support check and no payload, so nothing is
        // allocated or freed here.
        GN_HID_USB_RetCode_t hidRetCode = m_GNDeviceEvent.GN_USB_ResetComState(deviceID);

        GN_USB_RetCode returnCode;
        // Maps the reset result with the shared table.
        switch (hidRetCode)
        {
            case GN_HID_USB_RetCode_t.ReturnOK:
                returnCode = GN_USB_RetCode.ReturnOk;
                break;
            case GN_HID_USB_RetCode_t.DeviceBusy:
                returnCode = GN_USB_RetCode.DeviceBusy;
                break;
            case GN_HID_USB_RetCode_t.DeviceUnknown:
                returnCode = GN_USB_RetCode.DeviceUnknown;
                break;
            case GN_HID_USB_RetCode_t.DeviceInvalid:
                returnCode = GN_USB_RetCode.DeviceInvalid;
                break;
            case GN_HID_USB_RetCode_t.DeviceTimeout:
                returnCode = GN_USB_RetCode.DeviceTimeout;
                break;
            case GN_HID_USB_RetCode_t.FilenameInvalid:
                returnCode = GN_USB_RetCode.FilenameInvalid;
                break;
            case GN_HID_USB_RetCode_t.FileNotFound:
                returnCode = GN_USB_RetCode.FileNotFound;
                break;
            case GN_HID_USB_RetCode_t.TransferOngoing:
                returnCode = GN_USB_RetCode.TransferOngoing;
                break;
            case GN_HID_USB_RetCode_t.TransferFinished:
                returnCode = GN_USB_RetCode.TransferFinished;
                break;
            case GN_HID_USB_RetCode_t.TransferError:
                returnCode = GN_USB_RetCode.TransferError;
                break;
            case GN_HID_USB_RetCode_t.TransferCanceled:
                returnCode = GN_USB_RetCode.TransferCanceled;
                break;
            case GN_HID_USB_RetCode_t.DeviceAccessDenied:
                returnCode = GN_USB_RetCode.DeviceAccessDenied;
                break;
            case GN_HID_USB_RetCode_t.DeviceIllegalAddress:
                returnCode = GN_USB_RetCode.DeviceIllegalAddress;
                break;
            case GN_HID_USB_RetCode_t.UnknownCommand:
                returnCode = GN_USB_RetCode.UnknownCommand;
                break;
            case GN_HID_USB_RetCode_t.MaxDevicesReached:
                returnCode = GN_USB_RetCode.MaxDevicesReached;
                break;
            case GN_HID_USB_RetCode_t.DeviceAlreadyExists:
                returnCode = GN_USB_RetCode.DeviceAlreadyExists;
                break;
            // An unlisted reset result is reported as DeviceUnknown.
            default:
                returnCode = GN_USB_RetCode.DeviceUnknown;
                break;
        }
        
        return returnCode;
    }

    ////////////////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>   Sets the address of the device to write data to. </summary>
    ///
    ///
    /// <param name="deviceID">         
    ///     Handle to the device, provided in the device detection callback function.
    /// </param>
    /// <param name="toDeviceAddress">  
    ///     Device address, e.g. call control = 0x42.
    /// </param>
    ///
    /// <returns>   
    ///     GN_USB_RetCode.ReturnOk at success. Please check GN_USB_RetCode enum for all error codes.     
    /// </returns>
    ////////////////////////////////////////////////////////////////////////////////////////////////////
    public unsafe GN_USB_RetCode GN_USB_SetToDeviceAddress(UInt16 deviceID, Byte toDeviceAddress)
    {
        // The address byte is passed through as given; this method does no range check, so any
        // rejection, for example as DeviceIllegalAddress, comes back from the event layer.
        GN_HID_USB_RetCode_t hidRetCode = m_GNDeviceEvent.GN_USB_SetToDeviceAddress(deviceID, toDeviceAddress);

        GN_USB_RetCode returnCode;
        // Maps the set-address result with the shared table, which includes DeviceIllegalAddress
        // as its own code.
        switch (hidRetCode)
        {
            case GN_HID_USB_RetCode_t.ReturnOK:
                returnCode = GN_USB_RetCode.ReturnOk;
                break;
            case GN_HID_USB_RetCode_t.DeviceBusy:
                returnCode = GN_USB_RetCode.DeviceBusy;
                break;
            case GN_HID_USB_RetCode_t.DeviceUnknown:
                returnCode = GN_USB_RetCode.DeviceUnknown;
                break;
            case GN_HID_USB_RetCode_t.DeviceInvalid:
                returnCode = GN_USB_RetCode.DeviceInvalid;
                break;
            case GN_HID_USB_RetCode_t.DeviceTimeout:
                returnCode = GN_USB_RetCode.DeviceTimeout;
                break;
            case GN_HID_USB_RetCode_t.FilenameInvalid:
                returnCode = GN_USB_RetCode.FilenameInvalid;
                break;
            case GN_HID_USB_RetCode_t.FileNotFound:
                returnCode = GN_USB_RetCode.FileNotFound;
                break;
            case GN_HID_USB_RetCode_t.TransferOngoing:
                returnCode = GN_USB_RetCode.TransferOngoing;
                break;
            case GN_HID_USB_RetCode_t.TransferFinished:
                returnCode = GN_USB_RetCode.TransferFinished;
                break;
            case GN_HID_USB_RetCode_t.TransferError:
                returnCode = GN_USB_RetCode.TransferError;
                break;
            case GN_HID_USB_RetCode_t.TransferCanceled:
                returnCode = GN_USB_RetCode.TransferCanceled;
                break;
            case GN_HID_USB_RetCode_t.DeviceAccessDenied:
                returnCode = GN_USB_RetCode.DeviceAccessDenied;
                break;
            case GN_HID_USB_RetCode_t.DeviceIllegalAddress:
                returnCode = GN_USB_RetCode.DeviceIllegalAddress;
                break;
            case GN_HID_USB_RetCode_t.UnknownCommand:
                returnCode = GN_USB_RetCode.UnknownCommand;
                break;
            case GN_HID_USB_RetCode_t.MaxDevicesReached:
                returnCode = GN_USB_RetCode.MaxDevicesReached;
                break;
            case GN_HID_USB_RetCode_t.DeviceAlreadyExists:
                returnCode = GN_USB_RetCode.DeviceAlreadyExists;
                break;
            // An unlisted set-address result is reported as DeviceUnknown.
            default:
                returnCode = GN_USB_RetCode.DeviceUnknown;
                break;
        }

        return returnCode;
    }

    ////////////////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>   Sets the caller identification. </summary>
    ///
    ///
    /// <param name="deviceID">     Handle to the device, provided in the device detection callback
    ///                             function. </param>
    /// <param name="callerId">     Name of the caller. </param>
    ///
    /// <returns>   
    ///     GN_USB_RetCode.ReturnOk at success. Please check GN_USB_RetCode enum for all error codes.       
    /// </returns>
    ////////////////////////////////////////////////////////////////////////////////////////////////////
    public unsafe GN_USB_RetCode GN_USB_SetCallerId(UInt16 deviceID, string callerId)
    {
        // Asks the partial class whether the device supports the protocol. The result comes back
        // through the out flag, and any value that method returns is not used here.
        bool GnFormatSupport;
        GN_USB_IsGnProtocolSupported(deviceID, out GnFormatSupport);

        // The gate runs before the name is encoded, so a device without support gets
        // UnknownCommand even when callerId is null, and no encoding or allocation takes place.
        if (GnFormatSupport == false)
        {
            // The early refusal reuses UnknownCommand, the same code the device path can return,
            // so the caller sees one code for both cases.
            return GN_USB_RetCode.UnknownCommand;
        }

        // Holds the UTF-8 bytes that are finally sent; it is recomputed after each trim below.
        byte[] encodedCallerId;
        // Trimming works on this copy, so the caller's string is not touched.
        string modifiedCallerId = callerId;

        // A null callerId throws ArgumentNullException from GetBytes at this point, after the
        // protocol check has passed.
        encodedCallerId = Encoding.UTF8.GetBytes(callerId);

        // The encoded name plus 8 has to stay below 63, so at most 54 bytes are sent. For example,
        // a 60-character ASCII name gives 68 and is trimmed by 6 characters to 54 bytes, where 54
        // plus 8 is 62.
        if ((encodedCallerId.Length + 8) >= 63)
        {
            // Removes one character per pass and re-measures in bytes. A character that takes
            // several UTF-8 bytes is dropped whole, so the result can land a few bytes under 54
            // rather than exactly on it.
            do
            {
                // Cuts from the end, so the start of the name is kept. The loop stops before the
                // string becomes empty, because 0 plus 8 already satisfies the limit.
                modifiedCallerId = modifiedCallerId.Remove(modifiedCallerId.Length - 1);
                // Re-encodes the whole shortened string each time rather than subtracting byte
                // counts, because a removed character can be worth one to four bytes.
                encodedCallerId = Encoding.UTF8.GetBytes(modifiedCallerId);

            } while ((encodedCallerId.Length + 8) >= 63);
        }

        unsafe
        {
            byte* inputName;
            // The allocation matches the final encoded length, which the loop above keeps at 54
            // bytes or fewer.
            inputName = (byte*)Marshal.AllocHGlobal(encodedCallerId.Length);
            IntPtr ip = new IntPtr(inputName);
            // Copies every encoded byte; no terminator is added, and the length goes down as a
            // separate argument.
            System.Runtime.InteropServices.Marshal.Copy(encodedCallerId, 0, ip, encodedCallerId.Length);
            // The cast to byte is lossless, because the trim loop caps the length at 54.
            GN_HID_USB_RetCode_t hidRetCode = m_GNDeviceEvent.GN_USB_SetCallerId(deviceID, inputName, (byte) encodedCallerId.Length);
            // The buffer is freed right after the call, so the event layer must not hold on to the
            // pointer.
            Marshal.FreeHGlobal(ip);       
        
            GN_USB_RetCode returnCode;
            // Same translation table as the other commands, here inside the unsafe block.
            switch (hidRetCode)
            {
                case GN_HID_USB_RetCode_t.ReturnOK:
                    returnCode = GN_USB_RetCode.ReturnOk;
                    break;
                case GN_HID_USB_RetCode_t.DeviceBusy:
                    returnCode = GN_USB_RetCode.DeviceBusy;
                    break;
                case GN_HID_USB_RetCode_t.DeviceUnknown:
                    returnCode = GN_USB_RetCode.DeviceUnknown;
                    break;
                case GN_HID_USB_RetCode_t.DeviceInvalid:
                    returnCode = GN_USB_RetCode.DeviceInvalid;
                    break;
                case GN_HID_USB_RetCode_t.DeviceTimeout:
                    returnCode = GN_USB_RetCode.DeviceTimeout;
                    break;
                case GN_HID_USB_RetCode_t.FilenameInvalid:
                    returnCode = GN_USB_RetCode.FilenameInvalid;
                    break;
                case GN_HID_USB_RetCode_t.FileNotFound:
                    returnCode = GN_USB_RetCode.FileNotFound;
                    break;
                case GN_HID_USB_RetCode_t.TransferOngoing:
                    returnCode = GN_USB_RetCode.TransferOngoing;
                    break;
                case GN_HID_USB_RetCode_t.TransferFinished:
                    returnCode = GN_USB_RetCode.TransferFinished;
                    break;
                case GN_HID_USB_RetCode_t.TransferError:
                    returnCode = GN_USB_RetCode.TransferError;
                    break;
                case GN_HID_USB_RetCode_t.TransferCanceled:
                    returnCode = GN_USB_RetCode.TransferCanceled;
                    break;
                case GN_HID_USB_RetCode_t.DeviceAccessDenied:
                    returnCode = GN_USB_RetCode.DeviceAccessDenied;
                    break;
                case GN_HID_USB_RetCode_t.DeviceIllegalAddress:
                    returnCode = GN_USB_RetCode.DeviceIllegalAddress;
                    break;
                case GN_HID_USB_RetCode_t.UnknownCommand:
                    returnCode = GN_USB_RetCode.UnknownCommand;
                    break;
                case GN_HID_USB_RetCode_t.MaxDevicesReached:
                    returnCode = GN_USB_RetCode.MaxDevicesReached;
                    break;
                case GN_HID_USB_RetCode_t.DeviceAlreadyExists:
                    returnCode = GN_USB_RetCode.DeviceAlreadyExists;
                    break;
                // An unlisted caller-ID result becomes DeviceUnknown.
                default:
                    returnCode = GN_USB_RetCode.DeviceUnknown;
                    break;
            }

            return returnCode;
        }
    }

    ////////////////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>   Sets preferred softphone. </summary>
    ///
    ///
    /// <param name="deviceID">         
    ///     Handle to the device, provided in the device detection callback function.
    /// </param>
    /// <param name="softphoneId">      
    ///     A value corresponding to the selected softphone. Please look at the device data sheet for
    ///     more details.
    /// </param>
    ///
    /// <returns>   
    ///     GN_USB_RetCode.ReturnOk at success. Please check GN_USB_RetCode enum for all error codes.       
    /// </returns>
    ////////////////////////////////////////////////////////////////////////////////////////////////////
    public unsafe GN_USB_RetCode GN_USB_SetPreferredSoftphone(UInt16 deviceID, Byte softphoneId)
    {
        // Same protocol-support gate as the caller-ID command; the out flag alone decides whether
        // the request goes any further.
        bool GnFormatSupport;
        GN_USB_IsGnProtocolSupported(deviceID, out GnFormatSupport);

        // When the device lacks support, the softphone value is never sent and UnknownCommand is
        // returned at once.
        if(GnFormatSupport == false)
        {
            return GN_USB_RetCode.UnknownCommand;
        }

        // The softphone byte is forwarded unchanged; its valid values are checked only by whatever
        // lies below the event layer.
        GN_HID_USB_RetCode_t hidRetCode = m_GNDeviceEvent.GN_USB_SetPreferredSoftphone(deviceID, softphoneId);

        GN_USB_RetCode returnCode;
        // Maps the softphone result with the shared table.
        switch (hidRetCode)
        {
            case GN_HID_USB_RetCode_t.ReturnOK:
                returnCode = GN_USB_RetCode.ReturnOk;
                break;
            case GN_HID_USB_RetCode_t.DeviceBusy:
                returnCode = GN_USB_RetCode.DeviceBusy;
                break;
            case GN_HID_USB_RetCode_t.DeviceUnknown:
                returnCode = GN_USB_RetCode.DeviceUnknown;
                break;
            case GN_HID_USB_RetCode_t.DeviceInvalid:
                returnCode = GN_USB_RetCode.DeviceInvalid;
                break;
            case GN_HID_USB_RetCode_t.DeviceTimeout:
                returnCode = GN_USB_RetCode.DeviceTimeout;
                break;
            case GN_HID_USB_RetCode_t.FilenameInvalid:
                returnCode = GN_USB_RetCode.FilenameInvalid;
                break;
            case GN_HID_USB_RetCode_t.FileNotFound:
                returnCode = GN_USB_RetCode.FileNotFound;
                break;
            case GN_HID_USB_RetCode_t.TransferOngoing:
                returnCode = GN_USB_RetCode.TransferOngoing;
                break;
            case GN_HID_USB_RetCode_t.TransferFinished:
                returnCode = GN_USB_RetCode.TransferFinished;
                break;
            case GN_HID_USB_RetCode_t.TransferError:
                returnCode = GN_USB_RetCode.TransferError;
                break;
            case GN_HID_USB_RetCode_t.TransferCanceled:
                returnCode = GN_USB_RetCode.TransferCanceled;
                break;
            case GN_HID_USB_RetCode_t.DeviceAccessDenied:
                returnCode = GN_USB_RetCode.DeviceAccessDenied;
                break;
            case GN_HID_USB_RetCode_t.DeviceIllegalAddress:
                returnCode = GN_USB_RetCode.DeviceIllegalAddress;
                break;
            case GN_HID_USB_RetCode_t.UnknownCommand:
                returnCode = GN_USB_RetCode.UnknownCommand;
                break;
            case GN_HID_USB_RetCode_t.MaxDevicesReached:
                returnCode = GN_USB_RetCode.MaxDevicesReached;
                break;
            case GN_HID_USB_RetCode_t.DeviceAlreadyExists:
                returnCode = GN_USB_RetCode.DeviceAlreadyExists;
                break;
            // Unrecognised softphone results are reported as DeviceUnknown.
            default:
                returnCode = GN_USB_RetCode.DeviceUnknown;
                break;
        }

        return returnCode;
    }

    ////////////////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>   Sets busylight state to a targeted device belonging to a dongle. Each device has its
    ///             own target address. </summary>
    ///
    ///
    /// <param name="deviceID">         
    ///     Handle to the device, provided in the device detection callback function.
    /// </param>
    /// <param name="targetAddress">    
    ///     Address of targeted device.
    /// </param>
    /// <param name="on">          
    ///     true => request Busylight On. false => request Busylight Off
    /// </param>
    ///
    /// <returns>   
    ///     GN_USB_RetCode.ReturnOk at success. Please check GN_USB_RetCode enum for all error codes.       
    /// </returns>
    ////////////////////////////////////////////////////////////////////////////////////////////////////
    public unsafe GN_USB_RetCode GN_USB_SetBusylightState(UInt16 deviceID, Byte targetAddress,
        bool on)
    {
        // The targeted busylight variant is gated on protocol support just like the untargeted
        // one.
        bool GnFormatSupport;
        GN_USB_IsGnProtocolSupported(deviceID, out GnFormatSupport);

        if(GnFormatSupport == false)
        {
            return GN_USB_RetCode.UnknownCommand;
        }

        // Calls the three-argument event-layer overload, so the target address travels with the on
        // or off flag.
        GN_HID_USB_RetCode_t hidRetCode = m_GNDeviceEvent.GN_USB_SetBusylightState(deviceID, targetAddress, on);

        GN_USB_RetCode returnCode;
        // Maps the targeted busylight result with the shared table.
        switch (hidRetCode)
        {
            case GN_HID_USB_RetCode_t.ReturnOK:
                returnCode = GN_USB_RetCode.ReturnOk;
                break;
            case GN_HID_USB_RetCode_t.DeviceBusy:
                returnCode = GN_USB_RetCode.DeviceBusy;
                break;
            case GN_HID_USB_RetCode_t.DeviceUnknown:
                returnCode = GN_USB_RetCode.DeviceUnknown;
                break;
            case GN_HID_USB_RetCode_t.DeviceInvalid:
                returnCode = GN_USB_RetCode.DeviceInvalid;
                break;
            case GN_HID_USB_RetCode_t.DeviceTimeout:
                returnCode = GN_USB_RetCode.DeviceTimeout;
                break;
            case GN_HID_USB_RetCode_t.FilenameInvalid:
                returnCode = GN_USB_RetCode.FilenameInvalid;
                break;
            case GN_HID_USB_RetCode_t.FileNotFound:
                returnCode = GN_USB_RetCode.FileNotFound;
                break;
            case GN_HID_USB_RetCode_t.TransferOngoing:
                returnCode = GN_USB_RetCode.TransferOngoing;
                break;
            case GN_HID_USB_RetCode_t.TransferFinished:
                returnCode = GN_USB_RetCode.TransferFinished;
                break;
            case GN_HID_USB_RetCode_t.TransferError:
                returnCode = GN_USB_RetCode.TransferError;
                break;
            case GN_HID_USB_RetCode_t.TransferCanceled:
                returnCode = GN_USB_RetCode.TransferCanceled;
                break;
            case GN_HID_USB_RetCode_t.DeviceAccessDenied:
                returnCode = GN_USB_RetCode.DeviceAccessDenied;
                break;
            case GN_HID_USB_RetCode_t.DeviceIllegalAddress:
                returnCode = GN_USB_RetCode.DeviceIllegalAddress;
                break;
            case GN_HID_USB_RetCode_t.UnknownCommand:
                returnCode = GN_USB_RetCode.UnknownCommand;
                break;
            case GN_HID_USB_RetCode_t.MaxDevicesReached:
                returnCode = GN_USB_RetCode.MaxDevicesReached;
                break;
            case GN_HID_USB_RetCode_t.DeviceAlreadyExists:
                returnCode = GN_USB_RetCode.DeviceAlreadyExists;
                break;
            // Unrecognised targeted busylight results become DeviceUnknown.
            default:
                returnCode = GN_USB_RetCode.DeviceUnknown;
                break;
        }

        return returnCode;
    }

    ////////////////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>   Sets busylight state to a device. </summary>
    ///
    ///
    /// <param name="deviceID">         
    ///     Handle to the device, provided in the device detection callback function.
    /// </param>
    /// <param name="on">          
    ///     true => request Busylight On. false => request Busylight Off
    /// </param>
    ///
    /// <returns>   
    ///     GN_USB_RetCode.ReturnOk at success. Please check GN_USB_RetCode enum for all error codes.       
    /// </returns>
    ////////////////////////////////////////////////////////////////////////////////////////////////////
    public unsafe GN_USB_RetCode GN_USB_SetBusylightState(UInt16 deviceID, bool on)
    {
        // The untargeted busylight variant is gated the same way, so both overloads refuse devices
        // without protocol support.
        bool GnFormatSupport;
        GN_USB_IsGnProtocolSupported(deviceID, out GnFormatSupport);
        
        if (GnFormatSupport == false)
        {
            return GN_USB_RetCode.UnknownCommand;
        }

        // Calls the two-argument event-layer overload, which takes no target address.
        GN_HID_USB_RetCode_t hidRetCode = m_GNDeviceEvent.GN_USB_SetBusylightState(deviceID, on);

        GN_USB_RetCode returnCode;
        // Maps the busylight result with the shared table.
        switch (hidRetCode)
        {
            case GN_HID_USB_RetCode_t.ReturnOK:
                returnCode = GN_USB_RetCode.ReturnOk;
                break;
            case GN_HID_USB_RetCode_t.DeviceBusy:
                returnCode = GN_USB_RetCode.DeviceBusy;
                break;
            case GN_HID_USB_RetCode_t.DeviceUnknown:
                returnCode = GN_USB_RetCode.DeviceUnknown;
                break;
            case GN_HID_USB_RetCode_t.DeviceInvalid:
                returnCode = GN_USB_RetCode.DeviceInvalid;
                break;
            case GN_HID_USB_RetCode_t.DeviceTimeout:
                returnCode = GN_USB_RetCode.DeviceTimeout;
                break;
            case GN_HID_USB_RetCode_t.FilenameInvalid:
                returnCode = GN_USB_RetCode.FilenameInvalid;
                break;
            case GN_HID_USB_RetCode_t.FileNotFound:
                returnCode = GN_USB_RetCode.FileNotFound;
                break;
            case GN_HID_USB_RetCode_t.TransferOngoing:
                returnCode = GN_USB_RetCode.TransferOngoing;
                break;
            case GN_HID_USB_RetCode_t.TransferFinished:
                returnCode = GN_USB_RetCode.TransferFinished;
                break;
            case GN_HID_USB_RetCode_t.TransferError:
                returnCode = GN_USB_RetCode.TransferError;
                break;
            case GN_HID_USB_RetCode_t.TransferCanceled:
                returnCode = GN_USB_RetCode.TransferCanceled;
                break;
            case GN_HID_USB_RetCode_t.DeviceAccessDenied:
                returnCode = GN_USB_RetCode.DeviceAccessDenied;
                break;
            case GN_HID_USB_RetCode_t.DeviceIllegalAddress:
                returnCode = GN_USB_RetCode.DeviceIllegalAddress;
                break;
            case GN_HID_USB_RetCode_t.UnknownCommand:
                returnCode = GN_USB_RetCode.UnknownCommand;
                break;
            case GN_HID_USB_RetCode_t.MaxDevicesReached:
                returnCode = GN_USB_RetCode.MaxDevicesReached;
                break;
            case GN_HID_USB_RetCode_t.DeviceAlreadyExists:
                returnCode = GN_USB_RetCode.DeviceAlreadyExists;
                break;
            // Unrecognised busylight results become DeviceUnknown.
            default:
                returnCode = GN_USB_RetCode.DeviceUnknown;
                break;
        }

        return returnCode;
    }

    ////////////////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>   Sends command to device that now can exit config mode. </summary>
    ///
    ///
    /// <param name="deviceID">         
    ///     Handle to the device, provided in the device detection callback function.
    /// </param>
    ///
    /// <returns>   
    ///     GN_USB_RetCode.ReturnOk at success. Please check GN_USB_RetCode enum for all error codes.       
    /// </returns>
    ////////////////////////////////////////////////////////////////////////////////////////////////////
    public unsafe GN_USB_RetCode GN_USB_EndConfigMode(UInt16 deviceID)
    {
        // Ending config mode is gated on protocol support. Entering DFU mode below is not, so the
        // two mode commands differ here.
        bool GnFormatSupport;
        GN_USB_IsGnProtocolSupported(deviceID, out GnFormatSupport);

        if (GnFormatSupport == false)
        {
            return GN_USB_RetCode.UnknownCommand;
        }

        // No payload is involved, so nothing is allocated and nothing needs freeing.
        GN_HID_USB_RetCode_t hidRetCode = m_GNDeviceEvent.GN_USB_EndConfigMode(deviceID);

        GN_USB_RetCode returnCode;
        // Maps the end-config result with the shared table.
        switch (hidRetCode)
        {
            case GN_HID_USB_RetCode_t.ReturnOK:
                returnCode = GN_USB_RetCode.ReturnOk;
                break;
            case GN_HID_USB_RetCode_t.DeviceBusy:
                returnCode = GN_USB_RetCode.DeviceBusy;
                break;
            case GN_HID_USB_RetCode_t.DeviceUnknown:
                returnCode = GN_USB_RetCode.DeviceUnknown;
                break;
            case GN_HID_USB_RetCode_t.DeviceInvalid:
                returnCode = GN_USB_RetCode.DeviceInvalid;
                break;
            case GN_HID_USB_RetCode_t.DeviceTimeout:
                returnCode = GN_USB_RetCode.DeviceTimeout;
                break;
            case GN_HID_USB_RetCode_t.FilenameInvalid:
                returnCode = GN_USB_RetCode.FilenameInvalid;
                break;
            case GN_HID_USB_RetCode_t.FileNotFound:
                returnCode = GN_USB_RetCode.FileNotFound;
                break;
            case GN_HID_USB_RetCode_t.TransferOngoing:
                returnCode = GN_USB_RetCode.TransferOngoing;
                break;
            case GN_HID_USB_RetCode_t.TransferFinished:
                returnCode = GN_USB_RetCode.TransferFinished;
                break;
            case GN_HID_USB_RetCode_t.TransferError:
                returnCode = GN_USB_RetCode.TransferError;
                break;
            case GN_HID_USB_RetCode_t.TransferCanceled:
                returnCode = GN_USB_RetCode.TransferCanceled;
                break;
            case GN_HID_USB_RetCode_t.DeviceAccessDenied:
                returnCode = GN_USB_RetCode.DeviceAccessDenied;
                break;
            case GN_HID_USB_RetCode_t.DeviceIllegalAddress:
                returnCode = GN_USB_RetCode.DeviceIllegalAddress;
                break;
            case GN_HID_USB_RetCode_t.UnknownCommand:
                returnCode = GN_USB_RetCode.UnknownCommand;
                break;
            case GN_HID_USB_RetCode_t.MaxDevicesReached:
                returnCode = GN_USB_RetCode.MaxDevicesReached;
                break;
            case GN_HID_USB_RetCode_t.DeviceAlreadyExists:
                returnCode = GN_USB_RetCode.DeviceAlreadyExists;
                break;
            // Unrecognised end-config results become DeviceUnknown.
            default:
                returnCode = GN_USB_RetCode.DeviceUnknown;
                break;
        }

        return returnCode;
    }

    ////////////////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>   Sends command to device that now can enter DFU mode. </summary>
    ///
    ///
    /// <param name="deviceID">         
    ///     Handle to the device, provided in the device detection callback function.
    /// </param>
    ///
    /// <returns>   
    ///     GN_USB_RetCode.ReturnOk at success. Please check GN_USB_RetCode enum for all error codes.       
    /// </returns>
    ////////////////////////////////////////////////////////////////////////////////////////////////////
    public unsafe GN_USB_RetCode GN_USB_EnterDFUMode(UInt16 deviceID)
    {
        // Forwards straight to the event layer with no protocol-support check, unlike
        // GN_USB_EndConfigMode.
        GN_HID_USB_RetCode_t hidRetCode = m_GNDeviceEvent.GN_USB_EnterDFUMode(deviceID);

        GN_USB_RetCode returnCode;
        // Maps the DFU result with the shared table.
        switch (hidRetCode)
        {
            case GN_HID_USB_RetCode_t.ReturnOK:
                returnCode = GN_USB_RetCode.ReturnOk;
                break;
            case GN_HID_USB_RetCode_t.DeviceBusy:
                returnCode = GN_USB_RetCode.DeviceBusy;
                break;
            case GN_HID_USB_RetCode_t.DeviceUnknown:
                returnCode = GN_USB_RetCode.DeviceUnknown;
                break;
            case GN_HID_USB_RetCode_t.DeviceInvalid:
                returnCode = GN_USB_RetCode.DeviceInvalid;
                break;
            case GN_HID_USB_RetCode_t.DeviceTimeout:
                returnCode = GN_USB_RetCode.DeviceTimeout;
                break;
            case GN_HID_USB_RetCode_t.FilenameInvalid:
                returnCode = GN_USB_RetCode.FilenameInvalid;
                break;
            case GN_HID_USB_RetCode_t.FileNotFound:
                returnCode = GN_USB_RetCode.FileNotFound;
                break;
            case GN_HID_USB_RetCode_t.TransferOngoing:
                returnCode = GN_USB_RetCode.TransferOngoing;
                break;
            case GN_HID_USB_RetCode_t.TransferFinished:
                returnCode = GN_USB_RetCode.TransferFinished;
                break;
            case GN_HID_USB_RetCode_t.TransferError:
                returnCode = GN_USB_RetCode.TransferError;
                break;
            case GN_HID_USB_RetCode_t.TransferCanceled:
                returnCode = GN_USB_RetCode.TransferCanceled;
                break;
            case GN_HID_USB_RetCode_t.DeviceAccessDenied:
                returnCode = GN_USB_RetCode.DeviceAccessDenied;
                break;
            case GN_HID_USB_RetCode_t.DeviceIllegalAddress:
                returnCode = GN_USB_RetCode.DeviceIllegalAddress;
                break;
            case GN_HID_USB_RetCode_t.UnknownCommand:
                returnCode = GN_USB_RetCode.UnknownCommand;
                break;
            case GN_HID_USB_RetCode_t.MaxDevicesReached:
                returnCode = GN_USB_RetCode.MaxDevicesReached;
                break;
            case GN_HID_USB_RetCode_t.DeviceAlreadyExists:
                returnCode = GN_USB_RetCode.DeviceAlreadyExists;
                break;
            // Unrecognised DFU results become DeviceUnknown.
            default:
                returnCode = GN_USB_RetCode.DeviceUnknown;
                break;
        }

        return returnCode;
    }

    ////////////////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>   Send raw protocol data to device. </summary>
    ///
    ///
    /// <param name="deviceID">         
    ///     Handle to the device, provided in the device detection callback function.
    /// </param>
    /// <param name="protocolOutData">  
    ///     Protocolinformation to send. e.g starting and ending bytes defined in DRANOZA protocol.
    /// </param>
    ///
    /// <returns>   
    ///     GN_USB_RetCode.ReturnOk at success. Please check GN_USB_RetCode enum for all error codes.       
    /// </returns>
    ////////////////////////////////////////////////////////////////////////////////////////////////////
    public unsafe GN_USB_RetCode GN_USB_WriteProtocolData(UInt16 deviceID,
                                                            Byte[] protocolOutData)
    {
        // The cast keeps only the low eight bits of the length, so the array must hold at most 255
        // bytes for all of it to be copied and sent. A 300-byte array, for example, gives 44. A
        // null array throws NullReferenceException here.
        Byte lengthOfProtocolOutput = (Byte)protocolOutData.Length;

        // Allocates exactly the byte-sized length, so the copy below never writes past the buffer.
        byte* protocolOut = (byte*)Marshal.AllocHGlobal(lengthOfProtocolOutput);
        IntPtr ip = new IntPtr(protocolOut);
        // Copies the first lengthOfProtocolOutput bytes of the array into the unmanaged buffer.
        System.Runtime.InteropServices.Marshal.Copy(protocolOutData, 0, ip, lengthOfProtocolOutput);
        
        // Argument order here is length then pointer, the reverse of the file-block call; keep
        // this in mind when editing either call.
        GN_HID_USB_RetCode_t hidRetCode = m_GNDeviceEvent.GN_USB_WriteProtocolData(deviceID, lengthOfProtocolOutput, protocolOut);

        // The buffer is freed once the call returns, so the event layer cannot use the pointer
        // afterwards.
        Marshal.FreeHGlobal(ip);

        GN_USB_RetCode returnCode;
        // Maps the protocol-write result with the shared table.
        switch (hidRetCode)
        {
            case GN_HID_USB_RetCode_t.ReturnOK:
                returnCode = GN_USB_RetCode.ReturnOk;
                break;
            case GN_HID_USB_RetCode_t.DeviceBusy:
                returnCode = GN_USB_RetCode.DeviceBusy;
                break;
            case GN_HID_USB_RetCode_t.DeviceUnknown:
                returnCode = GN_USB_RetCode.DeviceUnknown;
                break;
            case GN_HID_USB_RetCode_t.DeviceInvalid:
                returnCode = GN_USB_RetCode.DeviceInvalid;
                break;
            case GN_HID_USB_RetCode_t.DeviceTimeout:
                returnCode = GN_USB_RetCode.DeviceTimeout;
                break;
            case GN_HID_USB_RetCode_t.FilenameInvalid:
                returnCode = GN_USB_RetCode.FilenameInvalid;
                break;
            case GN_HID_USB_RetCode_t.FileNotFound:
                returnCode = GN_USB_RetCode.FileNotFound;
                break;
            case GN_HID_USB_RetCode_t.TransferOngoing:
                returnCode = GN_USB_RetCode.TransferOngoing;
                break;
            case GN_HID_USB_RetCode_t.TransferFinished:
                returnCode = GN_USB_RetCode.TransferFinished;
                break;
            case GN_HID_USB_RetCode_t.TransferError:
                returnCode = GN_USB_RetCode.TransferError;
                break;
            case GN_HID_USB_RetCode_t.TransferCanceled:
                returnCode = GN_USB_RetCode.TransferCanceled;
                break;
            case GN_HID_USB_RetCode_t.DeviceAccessDenied:
                returnCode = GN_USB_RetCode.DeviceAccessDenied;
                break;
            case GN_HID_USB_RetCode_t.DeviceIllegalAddress:
                returnCode = GN_USB_RetCode.DeviceIllegalAddress;
                break;
            case GN_HID_USB_RetCode_t.UnknownCommand:
                returnCode = GN_USB_RetCode.UnknownCommand;
                break;
            case GN_HID_USB_RetCode_t.MaxDevicesReached:
                returnCode = GN_USB_RetCode.MaxDevicesReached;
                break;
            case GN_HID_USB_RetCode_t.DeviceAlreadyExists:
                returnCode = GN_USB_RetCode.DeviceAlreadyExists;
                break;
            // Unrecognised protocol-write results become DeviceUnknown.
            default:
                returnCode = GN_USB_RetCode.DeviceUnknown;
                break;
        }

        return returnCode;
    }

    ////////////////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>   Determines if the device is a Lync Device. </summary>
    ///
    ///
    /// <param name="deviceID">         
    ///     Handle to the device, provided in the device detection callback function.
    /// </param>
    ///
    /// <returns>
    ///     true if the device is a Lync Device.
    /// </returns>
    ////////////////////////////////////////////////////////////////////////////////////////////////////
    public unsafe bool GN_USB_IsLyncCompliant(UInt16 deviceID)
    {
        // Returns the event layer's answer directly. There is no protocol-support gate and no
        // error code, only the bool.
        return m_GNDeviceEvent.GN_USB_IsLyncCompliant(deviceID);
    }

    ////////////////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>   Determines if the device exist. </summary>
    ///
    ///
    /// <param name="vendorID">     Vendor identifier.</param>
    /// <param name="productID">    Product identifier.</param>
    ///
    /// <returns>   
    ///     true if the device is present.
    /// </returns>
    ////////////////////////////////////////////////////////////////////////////////////////////////////
    public unsafe bool GN_USB_IsUsbDevicePresent(UInt16 vendorID, UInt16 productID)
    {
        // Looks the device up by vendor and product ID rather than by the handle used by the other
        // commands, so it can be called before any attach callback has supplied a deviceID.
        return m_GNDeviceEvent.GN_USB_IsUsbDevicePresent(vendorID, productID);      
    }

    ////////////////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>   Subscribes to Input Button events for device. </summary>
    ///
    ///
    /// <param name="deviceID">         
    ///     Handle to the device, provided in the device detection callback function.
    /// </param>
    /// <param name="usagePage">        
    ///     Usage Page defined under GNUsbUsagePages class. Convert value to hexadecimal.
    /// </param>
    /// <param name="usage">            
    ///     Usage defined within usage page. Convert value to hexadecimal.
    /// </param>
    ///
    /// <returns>   
    ///     GN_USB_RetCode.ReturnOk at success. Please check GN_USB_RetCode enum for all error codes.       
    /// </returns>
    ////////////////////////////////////////////////////////////////////////////////////////////////////
    public unsafe GN_USB_RetCode GN_USB_InitializeInputButtonOnUsage(UInt16 deviceID,
                                    UInt16 usagePage, UInt16 usage)
    {

        // Registers the usage with the event layer for this device; there is no protocol-support
        // gate, and usagePage and usage are passed unchanged.
        GN_HID_USB_RetCode_t hidRetCode = m_GNDeviceEvent.GN_USB_InitializeInputButtonOnUsage(deviceID, usagePage, usage);

        GN_USB_RetCode returnCode;
        // Maps the subscription result with the shared table, including DeviceAlreadyExists and
        // MaxDevicesReached as distinct codes.
        switch (hidRetCode)
        {
            case GN_HID_USB_RetCode_t.ReturnOK:
                returnCode = GN_USB_RetCode.ReturnOk;
                break;
            case GN_HID_USB_RetCode_t.DeviceBusy:
                returnCode = GN_USB_RetCode.DeviceBusy;
                break;
            case GN_HID_USB_RetCode_t.DeviceUnknown:
                returnCode = GN_USB_RetCode.DeviceUnknown;
                break;
            case GN_HID_USB_RetCode_t.DeviceInvalid:
                returnCode = GN_USB_RetCode.DeviceInvalid;
                break;
            case GN_HID_USB_RetCode_t.DeviceTimeout:
                returnCode = GN_USB_RetCode.DeviceTimeout;
                break;
            case GN_HID_USB_RetCode_t.FilenameInvalid:
                returnCode = GN_USB_RetCode.FilenameInvalid;
                break;
            case GN_HID_USB_RetCode_t.FileNotFound:
                returnCode = GN_USB_RetCode.FileNotFound;
                break;
            case GN_HID_USB_RetCode_t.TransferOngoing:
                returnCode = GN_USB_RetCode.TransferOngoing;
                break;
            case GN_HID_USB_RetCode_t.TransferFinished:
                returnCode = GN_USB_RetCode.TransferFinished;
                break;
            case GN_HID_USB_RetCode_t.TransferError:
                returnCode = GN_USB_RetCode.TransferError;
                break;
            case GN_HID_USB_RetCode_t.TransferCanceled:
                returnCode = GN_USB_RetCode.TransferCanceled;
                break;
            case GN_HID_USB_RetCode_t.DeviceAccessDenied:
                returnCode = GN_USB_RetCode.DeviceAccessDenied;
                break;
            case GN_HID_USB_RetCode_t.DeviceIllegalAddress:
                returnCode = GN_USB_RetCode.DeviceIllegalAddress;
                break;
            case GN_HID_USB_RetCode_t.UnknownCommand:
                returnCode = GN_USB_RetCode.UnknownCommand;
                break;
            case GN_HID_USB_RetCode_t.MaxDevicesReached:
                returnCode = GN_USB_RetCode.MaxDevicesReached;
                break;
            case GN_HID_USB_RetCode_t.DeviceAlreadyExists:
                returnCode = GN_USB_RetCode.DeviceAlreadyExists;
                break;
            // Unrecognised subscription results become DeviceUnknown.
            default:
                returnCode = GN_USB_RetCode.DeviceUnknown;
                break;
        }
        
        return returnCode;
    }

    ////////////////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>   Query if first device scan is done. </summary>
    ///
    ///
    /// <returns>
    ///     A bool. If true, the first device scan is done. If false, no USB device scanning has been
    ///     done yet.
    /// </returns>
    ////////////////////////////////////////////////////////////////////////////////////////////////////
    public unsafe bool GN_USB_FirstDevScanDone()
    {
        // Passes the event layer's flag straight through. A caller that turned the scanner off in
        // the full constructor can poll this to see whether any scan has taken place.
        return m_GNDeviceEvent.GN_USB_FirstDevScanDone();
    }
    
    //Please check GN_USB_RetCode enum for all error codes
    private GN_USB_RetCode ConvertErrorCode(GN_HID_USB_RetCode_t UM_RetCode)
    {
        // Holds the result of the lookup; the switch assigns it on every path, including default.
        GN_USB_RetCode GN_RetCode;
        // Same sixteen-case table the public commands write out inline. It maps each source member
        // to the public member of the same meaning.
        switch (UM_RetCode)
        {
            case GN_HID_USB_RetCode_t.ReturnOK:
                GN_RetCode = GN_USB_RetCode.ReturnOk;
                break;
            case GN_HID_USB_RetCode_t.DeviceBusy:
                GN_RetCode = GN_USB_RetCode.DeviceBusy;
                break;
            case GN_HID_USB_RetCode_t.DeviceUnknown:
                GN_RetCode = GN_USB_RetCode.DeviceUnknown;
                break;
            case GN_HID_USB_RetCode_t.DeviceInvalid:
                GN_RetCode = GN_USB_RetCode.DeviceInvalid;
                break;
            case GN_HID_USB_RetCode_t.DeviceTimeout:
                GN_RetCode = GN_USB_RetCode.DeviceTimeout;
                break;
            case GN_HID_USB_RetCode_t.FilenameInvalid:
                GN_RetCode = GN_USB_RetCode.FilenameInvalid;
                break;
            case GN_HID_USB_RetCode_t.FileNotFound:
                GN_RetCode = GN_USB_RetCode.FileNotFound;
                break;
            case GN_HID_USB_RetCode_t.TransferOngoing:
                GN_RetCode = GN_USB_RetCode.TransferOngoing;
                break;
            case GN_HID_USB_RetCode_t.TransferFinished:
                GN_RetCode = GN_USB_RetCode.TransferFinished;
                break;
            case GN_HID_USB_RetCode_t.TransferError:
                GN_RetCode = GN_USB_RetCode.TransferError;
                break;
            case GN_HID_USB_RetCode_t.TransferCanceled:
                GN_RetCode = GN_USB_RetCode.TransferCanceled;
                break;
            case GN_HID_USB_RetCode_t.DeviceAccessDenied:
                GN_RetCode = GN_USB_RetCode.DeviceAccessDenied;
                break;
            case GN_HID_USB_RetCode_t.DeviceIllegalAddress:
                GN_RetCode = GN_USB_RetCode.DeviceIllegalAddress;
                break;
            case GN_HID_USB_RetCode_t.UnknownCommand:
                GN_RetCode = GN_USB_RetCode.UnknownCommand;
                break;
            case GN_HID_USB_RetCode_t.MaxDevicesReached:
                GN_RetCode = GN_USB_RetCode.MaxDevicesReached;
                break;
            case GN_HID_USB_RetCode_t.DeviceAlreadyExists:
                GN_RetCode = GN_USB_RetCode.DeviceAlreadyExists;
                break;
            // Values outside the listed cases map to DeviceUnknown, as in the inline copies.
            default:
                GN_RetCode = GN_USB_RetCode.DeviceUnknown;
                break;
        }
        // Returns a value for any input; the method itself never throws.
        return GN_RetCode;
    }

    #endregion

    #region private member variables
    
    /// <summary>
    /// The single event layer created by whichever constructor ran; every command above
    /// dereferences it. It is assigned in every constructor and never replaced in this class.
    /// </summary>
    private GNDeviceEvent m_GNDeviceEvent;

    #endregion

    #region Dispose

    /// <summary>
    /// Public entry point of the dispose pattern: it runs the managed cleanup path, then tells the
    /// runtime not to finalize this object.
    /// </summary>
    public void Dispose()
    {
        // Passing true selects the branch that releases the event layer.
        Dispose(true);
        // Called after cleanup, so the runtime skips finalization for an object whose resources
        // are already released.
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Virtual, so a derived class can add its own cleanup. The managed flag separates a direct
    /// Dispose call, which passes true, from any other caller.
    /// </summary>
    protected virtual void Dispose(bool managed)
    {
        // With managed false nothing happens here, so the event layer is released only through an
        // explicit Dispose.
        if (managed)
        {
            // Hands release of the event layer to DeallocateGNDeviceEvent; commands called after
            // this point still go to m_GNDeviceEvent.
            DeallocateGNDeviceEvent();
        }
    }
    #endregion

}
