/*
 * Wraps a natively allocated event object in a managed class and forwards call-control requests to
 * NativeApi through it. The constructor stores seven caller-supplied callbacks in public delegate
 * fields, allocates the native object and constructs it with this instance. Initialize registers
 * the object with the connector, the call and mute methods work on it, and Uninitialize detaches
 * and terminates it. ModuleUninitializer keeps a locked stack of handlers that run when the domain
 * unloads or the process exits.
 */
using System;


public delegate void IncommingCallDel(UInt32 callId, string callerId);
public delegate void OutgoingCallDel(UInt32 callId, string callerId);
public delegate void CallOngoingDel(UInt32 callId);
public delegate void CallOnHoldDel(UInt32 callId);
public delegate void CallEndedDel(UInt32 callId);
/// <summary>
/// The U1 attribute marshals the bool as a single byte across the native boundary.
/// </summary>
public delegate void AppMutedDel([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool muted);
public delegate void AppSignOutDel();


public partial class BroadSoft_InterfaceApi: IDisposable
{
    public IncommingCallDel IncommingCall;
    public OutgoingCallDel OutgoingCall; 
    public CallOngoingDel CallOngoing;
    public CallOnHoldDel CallOnHold;
    public CallEndedDel CallEnded;
    public AppMutedDel AppMuted;
    public AppSignOutDel AppSignOut;	
	
	/// <summary>
	/// Points at the native object made in the constructor; it is null when the allocation returned
	/// null.
	/// </summary>
	private unsafe BroadSoft_Event* broadSoft_Event;

    public BroadSoft_InterfaceApi(IncommingCallDel IncommingCallCB, OutgoingCallDel OutgoingCallCB, CallOngoingDel CallOngoingCB, CallOnHoldDel CallOnHoldCB, CallEndedDel CallEndedCB, AppMutedDel AppMutedCB, AppSignOutDel AppSignOutCB)
    {
        IncommingCall = IncommingCallCB;
        OutgoingCall = OutgoingCallCB;
        CallOngoing = CallOngoingCB;
        CallOnHold = CallOnHoldCB;
        CallEnded = CallEndedCB;
        AppMuted = AppMutedCB;
        AppSignOut = AppSignOutCB;


		unsafe
		{
			// If the allocation returns null, the native constructor is skipped and the field ends
			// up null.
			BroadSoft_Event* memory = (BroadSoft_Event*)NativeApi.@new(24u);
			bool constructed = false;
			BroadSoft_Event* created;
			try
			{
				if (memory != null)
					created = NativeApi.ctor(memory, this);
				else
					created = null;
				// The flag is set only after ctor returns, so if ctor throws, the finally block
				// deletes the raw memory and the exception propagates with the field unassigned.
				constructed = true;
			}
			finally
			{
				if (!constructed)
					NativeApi.delete(memory);
			}
			broadSoft_Event = created;
		}      		
    }


    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    public unsafe bool Initialize()
    {
        // Init runs only when unmanagedHandle reports true; its result goes into the static
        // NativeApi.threadId, which is shared by every instance.
        if (NativeApi.unmanagedHandle((BroadSoft_Interface*)broadSoft_Event))
        {
            NativeApi.threadId = NativeApi.Init(BroadSoft_Connector.getConnector(), (Connector.Device*)broadSoft_Event);
            return true;
        }
        else
            return false;
    }

    public unsafe void Uninitialize([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool deviceHandlersInitialized)
    {
		// The object is detached from the connector before the API objects are terminated.
		NativeApi.Free(BroadSoft_Connector.getConnector(), (Connector.Device*)broadSoft_Event);

		// Revoke BroadSoft API objects
		NativeApi.API_Terminate((BroadSoft_Interface*)broadSoft_Event, deviceHandlersInitialized);
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    public unsafe bool AnswerCall()
    {
		return NativeApi.AnswerCall((BroadSoft_Interface*)broadSoft_Event);
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    public unsafe bool HangupCall()
    {
		return NativeApi.HangupCall((BroadSoft_Interface*)broadSoft_Event);
    }
	
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    public unsafe bool HoldCall(UInt32 callId)
    {
		NativeApi.HoldCall((BroadSoft_Interface*)broadSoft_Event, callId);
        return true;
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    public unsafe bool UnHoldCall(UInt32 callId)
    {
		NativeApi.UnHoldCall((BroadSoft_Interface*)broadSoft_Event, callId);
        return true;
    }

    public unsafe void RequestSendDTMF(UInt32 key)
    {
        NativeApi.RequestSendDTMF((BroadSoft_Interface*)broadSoft_Event, key);
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    public unsafe bool SetBroadSoftMute([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool mute)
    {
		// The bool becomes 1 or 0 for the native call, so true is sent as 1.
		return NativeApi.SetBroadSoftMute((BroadSoft_Interface*)broadSoft_Event, (uint)((mute) ? 1: 0));
    }
	
    public unsafe void SetFocus()
    {
        NativeApi.SetFocus((BroadSoft_Interface*)broadSoft_Event);
    }  


    /// <summary>
    /// The native event is released only on the disposing path, which Dispose() takes by passing
    /// true.
    /// </summary>
    protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
    {
        if (disposing)
        {
			ReleaseNativeEvent();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        // Tells the runtime that no finalizer run is needed for this instance once it has been
        // disposed.
        System.GC.SuppressFinalize(this);
    }
}

namespace CrtImplementationDetails
{
    /// <summary>
    /// A Stack of EventHandler delegates, so handlers come back in reverse order of registration.
    /// </summary>
    internal class ModuleUninitializer : System.Collections.Stack
    {
        [System.Security.SecurityCritical]
        static ModuleUninitializer()
        {
            // The lock is created before the singleton, whose constructor subscribes to the domain
            // events.
            _lock = new object();
            _ModuleUninitializer = new ModuleUninitializer();
        }

        private static readonly object _lock;
        internal static readonly ModuleUninitializer _ModuleUninitializer;

        [System.Security.SecuritySafeCritical]
        private ModuleUninitializer()
        {
			// One delegate serves both DomainUnload and ProcessExit.
			System.EventHandler onProcessExit = new System.EventHandler(SingletonDomainUnload);
            System.AppDomain.CurrentDomain.DomainUnload += onProcessExit;
            System.AppDomain.CurrentDomain.ProcessExit += onProcessExit;
        }
    
        [System.Security.SecuritySafeCritical]
        internal void AddHandler(System.EventHandler handler)
        {
            // Monitor.Enter sets this flag only once the lock is held, so the finally block
            // releases the lock only if it was taken.
            bool AddHandlerCaller = false;

            System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
                System.Threading.Monitor.Enter(ModuleUninitializer._lock, ref AddHandlerCaller);
                
				// Prepares the handler ahead of time so it can run in a constrained region during
				// unload.
				System.Runtime.CompilerServices.RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            }
            finally
            {
                if (AddHandlerCaller)
                {
                    System.Threading.Monitor.Exit(ModuleUninitializer._lock);
                }
            }
        }

        [System.Runtime.ConstrainedExecution.PrePrepareMethod]
        [System.Security.SecurityCritical]
        private void SingletonDomainUnload(object source, System.EventArgs arguments)
        {
            bool SingletonDomainUnloadCaller = false;

            System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
                System.Threading.Monitor.Enter(ModuleUninitializer._lock, ref SingletonDomainUnloadCaller);

                // Enumeration starts at the top of the stack: if A then B were added, B runs
                // before A. Handlers are not popped, so they stay in the stack after the loop.
                var enumerator = GetEnumerator();
                {
                    try
                    {
                        while (enumerator.MoveNext())
                        {
                            ((System.EventHandler) enumerator.Current).Invoke(source, arguments);
                        }
                    }
                    finally
                    {
                        // The enumerator is disposed only if it implements IDisposable; otherwise
                        // cleanup is skipped.
                        System.IDisposable iDisposable = enumerator as System.IDisposable;
                        if (iDisposable != null)
                        {
                            iDisposable.Dispose();
                        }
                    }
                }
            }
            finally
            {
                if (SingletonDomainUnloadCaller)
                {
                    System.Threading.Monitor.Exit(ModuleUninitializer._lock);
                }
            }
        }
    }
}
