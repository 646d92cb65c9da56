// STAND-IN: the desktop softphone client that 001's native API talks to (see NativeApi.cs). The tests
// drive it as a user and the network would: start it, sign out, place and take calls. It keeps its
// calls and raises the client API's callbacks on the registered managed objects, one at a time on a
// thread of its own, as the client's connector thread does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

public enum SimulatedCallState
{
    Ringing,
    Dialing,
    Active,
    Held,
    Ended
}

public static class SimulatedSoftphoneClient
{
    private static readonly object Sync = new object();
    private static readonly List<BroadSoft_InterfaceApi> Sinks = new List<BroadSoft_InterfaceApi>();
    private static readonly Dictionary<uint, SimulatedCallState> Calls = new Dictionary<uint, SimulatedCallState>();
    private static Task callbacks = Task.FromResult(0);

    /// <summary>The client runs and a user is signed in.</summary>
    public static bool IsRunning { get; set; }
    public static bool IsMuted { get; private set; }
    public static bool IsInFront { get; internal set; }
    public static string DtmfSent { get; private set; }

    public static bool HasIntegration
    {
        get { lock (Sync) return Sinks.Count > 0; }
    }

    public static SimulatedCallState? CallState(uint callId)
    {
        lock (Sync) return Calls.ContainsKey(callId) ? Calls[callId] : (SimulatedCallState?)null;
    }

    /// <summary>A call comes in from the network.</summary>
    public static void IncomingCall(uint callId, string callerId)
    {
        Change(callId, SimulatedCallState.Ringing, api => api.IncommingCall(callId, callerId));
    }

    /// <summary>The user dials from the client.</summary>
    public static void OutgoingCall(uint callId, string number)
    {
        Change(callId, SimulatedCallState.Dialing, api => api.OutgoingCall(callId, number));
    }

    public static void SignOut()
    {
        lock (Sync) foreach (var id in Calls.Keys.ToList()) Calls[id] = SimulatedCallState.Ended;
        IsRunning = false;
        Raise(api => api.AppSignOut());
    }

    internal static void Register(BroadSoft_InterfaceApi api)
    {
        lock (Sync) Sinks.Add(api);
    }

    internal static void Unregister(BroadSoft_InterfaceApi api)
    {
        lock (Sync) Sinks.Remove(api);
    }

    /// <summary>Answers the call that rings.</summary>
    internal static bool Answer()
    {
        var id = Find(SimulatedCallState.Ringing);
        return id.HasValue && Change(id.Value, SimulatedCallState.Active, api => api.CallOngoing(id.Value));
    }

    /// <summary>Ends the active call, else the one that rings or is being dialled.</summary>
    internal static bool Hangup()
    {
        var id = Find(SimulatedCallState.Active) ?? Find(SimulatedCallState.Ringing) ?? Find(SimulatedCallState.Dialing);
        return id.HasValue && Change(id.Value, SimulatedCallState.Ended, api => api.CallEnded(id.Value));
    }

    internal static void Hold(uint callId, bool hold)
    {
        if (CallState(callId) == (hold ? SimulatedCallState.Active : SimulatedCallState.Held))
        {
            Change(callId, hold ? SimulatedCallState.Held : SimulatedCallState.Active,
                api => { if (hold) api.CallOnHold(callId); else api.CallOngoing(callId); });
        }
    }

    internal static void SendDtmf(char key)
    {
        if (Find(SimulatedCallState.Active).HasValue) DtmfSent += key;
    }

    internal static bool Mute(bool mute)
    {
        if (!IsRunning) return false;
        IsMuted = mute;
        Raise(api => api.AppMuted(mute));
        return true;
    }

    private static uint? Find(SimulatedCallState state)
    {
        lock (Sync) return Calls.Where(c => c.Value == state).Select(c => (uint?)c.Key).FirstOrDefault();
    }

    private static bool Change(uint callId, SimulatedCallState state, Action<BroadSoft_InterfaceApi> callback)
    {
        if (!IsRunning) return false;
        lock (Sync) Calls[callId] = state;
        Raise(callback);
        return true;
    }

    private static void Raise(Action<BroadSoft_InterfaceApi> callback)
    {
        lock (Sync)
        {
            var sinks = Sinks.ToList();
            callbacks = callbacks.ContinueWith(t => sinks.ForEach(callback));
        }
    }
}
