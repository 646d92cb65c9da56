/*
 * Drives the whole Shell through RunningProgram, with a simulated USB bus and simulated softphone
 * clients, and checks call control, integration state, softphone settings and presence end to end.
 * The constructor prepares the per-user state the softphone parts read: a fresh database, registry
 * keys that make both softphones look installed, no saved preferred-softphone file or settings
 * folder, and a display for the client's window. Dispose removes the registry keys again. Each
 * test runs inside RunningProgram.Run, waits on messages with Next or DeviceModel and on device or
 * client state with WaitUntil, and switches the headset's preferred softphone with Prefer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Lync.Model;
using Microsoft.Win32;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Types;
using Shell.Domain.Types.DeviceSettings;
using Shell.Domain.Types.SoftphoneSettings;
using SimulatedUsbBus;
using Xunit;

namespace Tests.Shell
{
    /// <summary>The softphone integration parts, loaded by MEF and started by the Shell, with their softphone clients as stand-ins.</summary>
    public class SoftphoneTests : IDisposable
    {
        private const string UcOne = "BroadSoft UC One";
        private const string UcOneUninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\UC-One";
        /// <summary>
        /// Pages and controls on the simulated headset: Telephony and Led are the pages, and the
        /// rest are read or set on them, e.g. Ringer and HookSwitch on Telephony, OffHook and
        /// MuteLed on Led.
        /// </summary>
        private const int Telephony = 0x0B, Led = 0x08, HookSwitch = 0x20, PhoneMute = 0x2F, Ringer = 0x9E, OffHook = 0x17, MuteLed = 0x09;

        private const string Skype = "Microsoft Skype for Business";
        private const string SkypeInstallKey = @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration";
        /// <summary>
        /// A folder under the user's application data that the constructor deletes, so each test
        /// starts without what it holds.
        /// </summary>
        private static readonly string SkypeSettings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "%DATA_FOLDER%");
        /// <summary>
        /// Id of the device's preferred-softphone list setting, which Prefer reads and changes.
        /// </summary>
        private static readonly Guid PreferredSoftphone = new Guid("876C3B74-DBEE-4EB1-886E-26BAC546624F");

        /// <summary>
        /// Both softphones are installed, as their parts look for them in the registry, and the UC
        /// client's part has no settings yet. Its window needs a display: Xvfb's, where none is set.
        /// </summary>
        public SoftphoneTests()
        {
            RunningProgram.DeleteDatabase();
            InstallUcOne();
            // An empty key is enough for the Skype part; Close releases the handle CreateSubKey
            // returns.
            Registry.CurrentUser.CreateSubKey(SkypeInstallKey).Close();
            // The SPEAK 810's plug-in keeps its preferred softphone in a file of the user's own.
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fenlario", "Direct", "SPEAK810v2_DeviceSettings.xml"));
            if (Directory.Exists(SkypeSettings))
            {
                Directory.Delete(SkypeSettings, true);
            }
            // Runs only when no DISPLAY is set; -displayfd 1 makes the server write its display
            // number to standard output, and that line becomes DISPLAY as :N.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp") { UseShellExecute = false, RedirectStandardOutput = true });
                Environment.SetEnvironmentVariable("DISPLAY", ":" + xvfb.StandardOutput.ReadLine());
                // The server is killed on whichever comes first, domain unload or process exit;
                // HasExited skips the kill on the second call.
                EventHandler stop = (sender, e) => { if (!xvfb.HasExited) xvfb.Kill(); };
                AppDomain.CurrentDomain.DomainUnload += stop;
                AppDomain.CurrentDomain.ProcessExit += stop;
            }
        }

        /// <summary>
        /// Only the registry keys are removed; the database and the deleted files stay as the test
        /// left them.
        /// </summary>
        public void Dispose()
        {
            RemoveUcOne();
            Registry.CurrentUser.DeleteSubKeyTree(SkypeInstallKey, false);
        }

        /// <summary>Windows lists the softphone client among the installed programs.</summary>
        internal static void InstallUcOne()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(UcOneUninstallKey))
            {
                key.SetValue("DisplayName", UcOne);
            }
        }

        internal static void RemoveUcOne()
        {
            // Passing false means no exception when the key is already gone.
            Registry.CurrentUser.DeleteSubKeyTree(UcOneUninstallKey, false);
        }

        private static BoolSoftphoneSetting PresenceSetting(ReportSoftphoneSettingsMessageBag bag)
        {
            // Throws unless the Skype model has exactly one settings group holding exactly one
            // setting, which the tests treat as the presence setting.
            return (BoolSoftphoneSetting)bag.SoftphoneIntegrationModels.Single(m => m.SoftphoneName == Skype).SoftphoneSettingGroups.Single().Settings.Single();
        }

        private static SoftphoneStatus Status(CreateOrUpdateDeviceDataModelMessageBag bag, string softphone)
        {
            // Null when the model has no softphone collection or no entry for that softphone;
            // SingleOrDefault still throws on a duplicate entry.
            return bag.DeviceDataModel.SoftphoneStatusCollection?.SingleOrDefault(s => s.SoftphoneName == softphone);
        }

        /// <summary>Chooses the SPEAK 810's preferred softphone on its settings page and waits until the softphones show it.</summary>
        private static void Prefer(RunningProgram program, int id, string softphone)
        {
            // Reading first fills the model with the device's settings, so the list setting's
            // current values can be sent back together with the chosen one.
            program.Send(new RequestSettingReadMessageBag { Id = id, ReportEndUserError = true });
            // Takes the model of this id once its settings include PreferredSoftphone, and keeps
            // that setting's list of values.
            var values = RunningProgram.Setting<ListSetting>(program.DeviceModel(id, m => m.SettingsGroup.SelectMany(g => g.Settings).Any(s => s.Id == PreferredSoftphone)), PreferredSoftphone).Values;
            program.Send(new RequestSettingChangeMessageBag { Id = id, SettingId = PreferredSoftphone, Value = new ListSetting { Values = values, Value = softphone } });
            program.Send(new RequestSettingWriteMessageBag { Id = id });
            // Waits until the only softphone shown as preferred is the chosen one; the == true
            // comparison also fails while the collection is null.
            program.DeviceModel(id, m => m.SoftphoneStatusCollection?.All(s => s.IsPreferredSoftphone == (s.SoftphoneName == softphone)) == true);
        }

        [Fact]
        public void ACallFromTheClientRingsTheHeadset_IsAnsweredAndEndedOnIt()
        {
            RunningProgram.Run(() =>
            {
                // Set before Start so the UC part finds its client running from the first check.
                SimulatedSoftphoneClient.IsRunning = true;
                var program = RunningProgram.Start();
                var headset = RunningProgram.DeviceFromFile(0x2544);
                UsbBus.Attach(headset);
                // Waits until the UcOne status is connected and names the headset as its call
                // control device; the id is kept for Prefer.
                var id = program.Next<CreateOrUpdateDeviceDataModelMessageBag>(b => Status(b, UcOne)?.IntegrationState.Connected == true && Status(b, UcOne).CallControlDevice == "SPEAK 810").DeviceDataModel.Id;

                // Call 1 must set the Ringer output; lifting HookSwitch answers it, which must
                // turn the ring off and OffHook on.
                SimulatedSoftphoneClient.IncomingCall(1, "+4512345678");
                RunningProgram.WaitUntil(() => headset.IsSet(Telephony, Ringer, HidReportKind.Output));
                headset.SetButton(Telephony, HookSwitch, true);
                RunningProgram.WaitUntil(() => SimulatedSoftphoneClient.CallState(1) == SimulatedCallState.Active);
                RunningProgram.WaitUntil(() => headset.IsSet(Led, OffHook, HidReportKind.Output) && !headset.IsSet(Telephony, Ringer, HidReportKind.Output));
                // A press and release toggles mute on the client and lights the headset's mute
                // LED.
                headset.SetButton(Telephony, PhoneMute, true);
                headset.SetButton(Telephony, PhoneMute, false);
                RunningProgram.WaitUntil(() => SimulatedSoftphoneClient.IsMuted && headset.IsSet(Led, MuteLed, HidReportKind.Output));

                // Hanging up ends call 1 on the client and turns both LEDs off.
                headset.SetButton(Telephony, HookSwitch, false);
                RunningProgram.WaitUntil(() => SimulatedSoftphoneClient.CallState(1) == SimulatedCallState.Ended);
                RunningProgram.WaitUntil(() => !headset.IsSet(Led, OffHook, HidReportKind.Output) && !headset.IsSet(Led, MuteLed, HidReportKind.Output));

                // With another softphone preferred, the call neither rings the headset nor is answered on it; preferred again, it is.
                Prefer(program, id, UcOne);
                Prefer(program, id, "Standard softphone");
                SimulatedSoftphoneClient.IncomingCall(2, "+4512345678");
                headset.SetButton(Telephony, HookSwitch, true);
                // A fixed wait, because the check is that nothing happens: a second later the
                // headset has not rung and call 2 is still ringing, although the hook switch is
                // up.
                Thread.Sleep(1000);
                Assert.False(headset.IsSet(Telephony, Ringer, HidReportKind.Output));
                Assert.Equal(SimulatedCallState.Ringing, SimulatedSoftphoneClient.CallState(2));
                // Back on hook before switching preference, so the next off-hook is a new press
                // that can answer call 2.
                headset.SetButton(Telephony, HookSwitch, false);
                Prefer(program, id, UcOne);
                // Call 2 is still ringing, so preferring UcOne again must make the headset ring
                // for it.
                RunningProgram.WaitUntil(() => headset.IsSet(Telephony, Ringer, HidReportKind.Output));
                headset.SetButton(Telephony, HookSwitch, true);
                RunningProgram.WaitUntil(() => SimulatedSoftphoneClient.CallState(2) == SimulatedCallState.Active);

                UsbBus.Detach(headset);
                // After detach, the UcOne status must no longer name a call control device.
                program.Next<CreateOrUpdateDeviceDataModelMessageBag>(b => Status(b, UcOne)?.CallControlDevice == null);
            });
        }

        [Fact]
        public void TheIntegrationIsNotConnectedUntilTheClientRuns_AndAfterItsUserSignsOut()
        {
            RunningProgram.Run(() =>
            {
                // The client is not running at start, so the first status must be not connected,
                // with the hint asserted below.
                SimulatedSoftphoneClient.IsRunning = false;
                var program = RunningProgram.Start();
                UsbBus.Attach(RunningProgram.DeviceFromFile(0x2544));
                var state = Status(program.Next<CreateOrUpdateDeviceDataModelMessageBag>(b => Status(b, UcOne) != null), UcOne).IntegrationState;
                Assert.False(state.Connected);
                Assert.Equal("Make sure BroadSoft UC One is running and you are logged in", state.Information);

                SimulatedSoftphoneClient.IsRunning = true;
                program.Next<CreateOrUpdateDeviceDataModelMessageBag>(b => Status(b, UcOne)?.IntegrationState.Connected == true);
                // Signing out must drop the connection, and the client must then have no
                // integration.
                SimulatedSoftphoneClient.SignOut();
                program.Next<CreateOrUpdateDeviceDataModelMessageBag>(b => Status(b, UcOne)?.IntegrationState.Connected == false);
                Assert.False(SimulatedSoftphoneClient.HasIntegration);
            });
        }

        [Fact]
        public void TheUcClientShowsItsUserBusyWhileTheHeadsetIsOffHook_WhenThePresenceSettingIsOn()
        {
            RunningProgram.Run(() =>
            {
                // The UC client starts signed in as Free, the state each on-hook step below
                // returns to.
                SimulatedUcClient.SignIn(ContactAvailability.Free);
                // Attached before the start: one attached while the Shell starts its softphone
                // parts can be handed to them twice, and with two headsets it sets no presence.
                var headset = RunningProgram.DeviceFromFile(0x2544);
                UsbBus.Attach(headset);
                var program = RunningProgram.Start();
                var id = program.Next<CreateOrUpdateDeviceDataModelMessageBag>(b => Status(b, Skype)?.IntegrationState.Connected == true).DeviceDataModel.Id;
                // Turns presence on in the configuration, which the presence setting below must
                // then report as true.
                program.Send(new RequestConfigurationSaveMessageBag { EnablePresence = true, ShowDashboard = true, AutoCheckForUpdates = true });
                program.Drain();

                program.Send(new RequestSoftphoneSettingsMessageBag());
                var settings = program.Next<ReportSoftphoneSettingsMessageBag>();
                // The UcOne model has no setting groups at all, while the Skype one has a single
                // group named after the softphone.
                Assert.Null(settings.SoftphoneIntegrationModels.Single(m => m.SoftphoneName == UcOne).SoftphoneSettingGroups);
                Assert.Equal(Skype, settings.SoftphoneIntegrationModels.Single(m => m.SoftphoneName == Skype).SoftphoneSettingGroups.Single().Name);
                var presence = PresenceSetting(settings);
                Assert.True(presence.Value);
                // The reported setting object is changed and sent back; a fresh report must show
                // false, and the value is then set back to true.
                presence.Value = false;
                program.Send(new UpdateSoftphoneSettingsMessageBag { SoftphoneSetting = presence });
                program.Send(new RequestSoftphoneSettingsMessageBag());
                Assert.False(PresenceSetting(program.Next<ReportSoftphoneSettingsMessageBag>()).Value);
                presence.Value = true;
                program.Send(new UpdateSoftphoneSettingsMessageBag { SoftphoneSetting = presence });

                // With another softphone preferred on the headset, its calls leave the presence alone.
                Prefer(program, id, UcOne);
                // With UcOne preferred, a second off-hook leaves the UC client Free.
                headset.SetButton(Telephony, HookSwitch, true);
                Thread.Sleep(1000);
                Assert.Equal(ContactAvailability.Free, SimulatedUcClient.Availability);
                headset.SetButton(Telephony, HookSwitch, false);
                Prefer(program, id, Skype);
                headset.SetButton(Telephony, HookSwitch, true);
                // With Skype preferred, off-hook makes the user Busy and on-hook Free again;
                // detaching the headset while off hook also restores Free.
                RunningProgram.WaitUntil(() => SimulatedUcClient.Availability == ContactAvailability.Busy);
                headset.SetButton(Telephony, HookSwitch, false);
                RunningProgram.WaitUntil(() => SimulatedUcClient.Availability == ContactAvailability.Free);
                headset.SetButton(Telephony, HookSwitch, true);
                RunningProgram.WaitUntil(() => SimulatedUcClient.Availability == ContactAvailability.Busy);
                UsbBus.Detach(headset);
                RunningProgram.WaitUntil(() => SimulatedUcClient.Availability == ContactAvailability.Free);

                // Signing out must turn the Skype integration state to not connected.
                SimulatedUcClient.SignOut();
                program.Next<CreateOrUpdateDeviceDataModelMessageBag>(b => Status(b, Skype)?.IntegrationState.Connected == false);
            });
        }
    }
}
