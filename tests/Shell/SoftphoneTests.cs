using System;
using System.Linq;
using Microsoft.Win32;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Types;
using SimulatedUsbBus;
using Xunit;

namespace Tests.Shell
{
    /// <summary>The softphone integration parts, loaded by MEF and started by the Shell, with their softphone clients as stand-ins.</summary>
    public class SoftphoneTests : IDisposable
    {
        private const string UcOne = "BroadSoft UC One";
        private const string UcOneUninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\UC-One";
        private const int Telephony = 0x0B, Led = 0x08, HookSwitch = 0x20, Ringer = 0x9E, OffHook = 0x17;

        /// <summary>The softphone is installed: Windows lists it among the installed programs.</summary>
        public SoftphoneTests()
        {
            RunningProgram.DeleteDatabase();
            using (var key = Registry.CurrentUser.CreateSubKey(UcOneUninstallKey))
            {
                key.SetValue("DisplayName", UcOne);
            }
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(UcOneUninstallKey, false);
        }

        private static SoftphoneStatus Status(CreateOrUpdateDeviceDataModelMessageBag bag, string softphone)
        {
            return bag.DeviceDataModel.SoftphoneStatusCollection?.SingleOrDefault(s => s.SoftphoneName == softphone);
        }

        [Fact]
        public void ACallFromTheClientRingsTheHeadset_IsAnsweredAndEndedOnIt()
        {
            RunningProgram.Run(() =>
            {
                SimulatedSoftphoneClient.IsRunning = true;
                var program = RunningProgram.Start();
                var headset = RunningProgram.DeviceFromFile(0x2544);
                UsbBus.Attach(headset);
                program.Next<CreateOrUpdateDeviceDataModelMessageBag>(b => Status(b, UcOne)?.IntegrationState.Connected == true && Status(b, UcOne).CallControlDevice == "SPEAK 810");

                SimulatedSoftphoneClient.IncomingCall(1, "+4512345678");
                RunningProgram.WaitUntil(() => headset.IsSet(Telephony, Ringer, HidReportKind.Output));
                headset.SetButton(Telephony, HookSwitch, true);
                RunningProgram.WaitUntil(() => SimulatedSoftphoneClient.CallState(1) == SimulatedCallState.Active);
                RunningProgram.WaitUntil(() => headset.IsSet(Led, OffHook, HidReportKind.Output) && !headset.IsSet(Telephony, Ringer, HidReportKind.Output));

                headset.SetButton(Telephony, HookSwitch, false);
                RunningProgram.WaitUntil(() => SimulatedSoftphoneClient.CallState(1) == SimulatedCallState.Ended);
                RunningProgram.WaitUntil(() => !headset.IsSet(Led, OffHook, HidReportKind.Output));

                UsbBus.Detach(headset);
                program.Next<CreateOrUpdateDeviceDataModelMessageBag>(b => Status(b, UcOne)?.CallControlDevice == null);
            });
        }

        [Fact]
        public void TheIntegrationIsNotConnectedUntilTheClientRuns_AndAfterItsUserSignsOut()
        {
            RunningProgram.Run(() =>
            {
                SimulatedSoftphoneClient.IsRunning = false;
                var program = RunningProgram.Start();
                UsbBus.Attach(RunningProgram.DeviceFromFile(0x2544));
                var state = Status(program.Next<CreateOrUpdateDeviceDataModelMessageBag>(b => Status(b, UcOne) != null), UcOne).IntegrationState;
                Assert.False(state.Connected);
                Assert.Equal("Make sure BroadSoft UC One is running and you are logged in", state.Information);

                SimulatedSoftphoneClient.IsRunning = true;
                program.Next<CreateOrUpdateDeviceDataModelMessageBag>(b => Status(b, UcOne)?.IntegrationState.Connected == true);
                SimulatedSoftphoneClient.SignOut();
                program.Next<CreateOrUpdateDeviceDataModelMessageBag>(b => Status(b, UcOne)?.IntegrationState.Connected == false);
                Assert.False(SimulatedSoftphoneClient.HasIntegration);
            });
        }
    }
}
