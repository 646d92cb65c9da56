/*
 * Declares an update-check service with Start and Stop, separate checks for application and device
 * firmware updates, and events for each check's completion and for a timer expiry. Both completion
 * events carry only the userInitiated value, so no result is passed with them. The firmware check
 * also takes the merge service alongside the device plugin service.
 */
using System.Threading;
using System.Timers;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Shell.Application.ViewModel;
using Shell.Domain.Model.DevicePluginService;
using Shell.Domain.Model.Configuration.DataTransferObjecs;
using Shell.Domain.Model.DevicePluginMergeService;
using Timer = System.Timers.Timer;

namespace Shell.Domain.Model.CheckForUpdateService
{
    public delegate void CheckForApplicationUpdatesHandler(bool userInitiated);
    public delegate void CheckForDeviceFirmwareUpdatesHandler(bool userInitiated);
    public delegate void CheckForUpdatesTimerHandler();

    public interface ICheckForUpdateService
    {
        event CheckForApplicationUpdatesHandler CheckForApplicationUpdatesComplete;
        event CheckForDeviceFirmwareUpdatesHandler CheckForDeviceFirmwareUpdatesComplete;
        event CheckForUpdatesTimerHandler CheckForUpdatesTimerExpired;
        void Start();
        void Stop();
        void CheckForApplicationUpdates(bool userInitiated, IDevicePluginService devicePluginService);
        void CheckForDeviceFirmwareUpdates(bool userInitiated, IDevicePluginService devicePluginService, IDevicePluginMergeService devicePluginMergeService);
    }
}
