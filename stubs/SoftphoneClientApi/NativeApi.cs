// STAND-IN: the softphone client's native C++ API that 001_CrtImplementationDetails linked into its
// assembly (the client's interface object, its event sink and the connector that registers the sink).
// No softphone client runs here: these members hand 001's calls to SimulatedSoftphoneClient, and the
// event sink is a block of unmanaged memory that holds a handle to the managed object it calls back.
// It is compiled into 001's assembly, as the native code was.
using System;
using System.Runtime.InteropServices;
using System.Threading;

internal struct BroadSoft_Event
{
    public IntPtr Sink;
}

internal struct BroadSoft_Interface
{
    public IntPtr Sink;
}

internal struct Connector
{
    internal struct Device
    {
        public IntPtr Sink;
    }
}

internal unsafe struct BroadSoft_Connector
{
    private static readonly BroadSoft_Connector* Instance = (BroadSoft_Connector*)Marshal.AllocHGlobal(sizeof(BroadSoft_Connector));

    public static BroadSoft_Connector* getConnector()
    {
        return Instance;
    }
}

internal static unsafe class NativeApi
{
    public static uint threadId;

    public static void* @new(uint size)
    {
        var memory = Marshal.AllocHGlobal((int)size);
        for (int i = 0; i < size; i++) Marshal.WriteByte(memory, i, 0);
        return (void*)memory;
    }

    public static void delete(void* memory)
    {
        if (memory != null) Marshal.FreeHGlobal((IntPtr)memory);
    }

    public static BroadSoft_Event* ctor(BroadSoft_Event* memory, BroadSoft_InterfaceApi api)
    {
        memory->Sink = GCHandle.ToIntPtr(GCHandle.Alloc(api));
        return memory;
    }

    /// <summary>The event sink's destructor: lets go of the managed object.</summary>
    public static void dtor(BroadSoft_Event* sink)
    {
        if (sink->Sink != IntPtr.Zero) GCHandle.FromIntPtr(sink->Sink).Free();
        sink->Sink = IntPtr.Zero;
    }

    /// <summary>Gets hold of the client's API: there is one only while the client runs with a user signed in.</summary>
    public static bool unmanagedHandle(BroadSoft_Interface* iface)
    {
        return SimulatedSoftphoneClient.IsRunning;
    }

    public static uint Init(BroadSoft_Connector* connector, Connector.Device* device)
    {
        SimulatedSoftphoneClient.Register(Api(device->Sink));
        return (uint)Thread.CurrentThread.ManagedThreadId;
    }

    public static void Free(BroadSoft_Connector* connector, Connector.Device* device)
    {
        SimulatedSoftphoneClient.Unregister(Api(device->Sink));
    }

    public static void API_Terminate(BroadSoft_Interface* iface, bool deviceHandlersInitialized)
    {
    }

    public static bool AnswerCall(BroadSoft_Interface* iface) { return SimulatedSoftphoneClient.Answer(); }
    public static bool HangupCall(BroadSoft_Interface* iface) { return SimulatedSoftphoneClient.Hangup(); }
    public static void HoldCall(BroadSoft_Interface* iface, uint callId) { SimulatedSoftphoneClient.Hold(callId, true); }
    public static void UnHoldCall(BroadSoft_Interface* iface, uint callId) { SimulatedSoftphoneClient.Hold(callId, false); }
    public static void RequestSendDTMF(BroadSoft_Interface* iface, uint key) { SimulatedSoftphoneClient.SendDtmf((char)key); }
    public static bool SetBroadSoftMute(BroadSoft_Interface* iface, uint mute) { return SimulatedSoftphoneClient.Mute(mute != 0); }
    public static void SetFocus(BroadSoft_Interface* iface) { SimulatedSoftphoneClient.IsInFront = true; }

    private static BroadSoft_InterfaceApi Api(IntPtr sink)
    {
        return (BroadSoft_InterfaceApi)GCHandle.FromIntPtr(sink).Target;
    }
}
