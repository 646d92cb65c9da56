/*
 * Declares internal contracts with only signatures, so the behaviour lies in whatever classes
 * implement them. ISoftphoneBridge reads and writes boolean flags and registers call control and
 * telephony devices. IDeviceListener enables, resets, adds and removes devices by path,
 * ICallControl carries call commands, and IDeviceSink takes focus, device, exit and message
 * notifications.
 */
using System.Collections.Generic;
using FenlarioTelephonyApi;
using SoftphoneIntegrationPartInterface;

internal interface ISoftphoneBridge
{
    bool IsPresenceChangeEnabled();
    void SetPresenceChangeEnabled(bool enabled);
    bool ReadSettingValue();
    void WriteSettingValue(bool value);
    bool ReadAvailabilityFlag();
    bool ReadConnectedFlag();
    void RegisterCallControl(ICallControl callControl);
    void RegisterDevice(ITelephonyDevice device);
    bool ReadMuteFlag();
    void WriteAvailabilityFlag(bool value);
    void WriteConnectedFlag(bool value);
    void WriteMuteFlag(bool value);
    void WriteStatusFlag(bool value);
}

internal interface IDeviceListener
{
    void SetDeviceEnabled(bool enabled);
    void ResetDevices();
    void AddDevices(List<string> devicePaths);
    void RemoveDevices(List<string> devicePaths);
}

internal interface ICallControl
{
    void Connect();
    void Disconnect();
    void SetConnectMuted(bool muted);
    void Hold();
    void SetDisconnectForced(bool forced);
    void Transfer();
    void Conference();
}

internal interface IDeviceSink
{
    void NotifyFocusChanged(bool inFocus);
    void ReportFocus();
    void NotifyDevicesAdded(List<string> devicePaths);
    void NotifyDevicesRemoved(List<string> devicePaths);
    void ExitApplication();
    void NotifyMessage(string message);
}

/// <summary>
/// Callback signatures for passing a text string or an IntegrationState.
/// </summary>
internal delegate void TextHandler(string text);

internal delegate void IntegrationStateHandler(IntegrationState state);
