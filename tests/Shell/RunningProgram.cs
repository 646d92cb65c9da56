using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Data.Entity;
using System.IO;
using System.Xml.Linq;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Model.DomainService;
using Shell.Domain.Types.DeviceSettings;
using Shell.Domain.Model;
using Shell.Technical_Services.Messaging;
using Xunit;

namespace Tests.Shell
{
    /// <summary>
    /// The program as it starts, over the simulated USB bus: its model collection, and a colleague
    /// that collects the message bags the domain sends to the UI. Each runs in an application domain
    /// of its own, as the program runs in a process of its own: the bus and the mediator are one per
    /// domain.
    /// </summary>
    internal class RunningProgram
    {
        private readonly MediatorFacade mediator = new MediatorFacade();
        private readonly List<object> bags = new List<object>();
        private readonly Dictionary<Type, int> cursors = new Dictionary<Type, int>();

        private RunningProgram()
        {
            // The WPF application makes pack:// URIs known at its start.
            System.IO.Packaging.PackUriHelper.UriSchemePack.ToString();
            mediator.Register(this);
            Model = new ModelCollection();
        }

        public ModelCollection Model { get; private set; }

        /// <summary>Runs the scenario in a program of its own, with the tests' configuration file or the one given.</summary>
        public static void Run(CrossAppDomainDelegate scenario, string configurationFile = null)
        {
            for (int run = 1; ; run++)
            {
                try
                {
                    RunInNewDomain(scenario, configurationFile);
                    return;
                }
                catch (Exception e) when (run < 3 && (e.Message.StartsWith(typeof(TypeLoadException).FullName) || e.Message.StartsWith(typeof(System.Reflection.ReflectionTypeLoadException).FullName)))
                {
                    // Mono's loader now and then fails to load a type into a new application domain
                    // ("Recursive type definition detected", more often the more domains the run has
                    // made): the scenario starts again in another one.
                }
            }
        }

        private static void RunInNewDomain(CrossAppDomainDelegate scenario, string configurationFile)
        {
            var setup = AppDomain.CurrentDomain.SetupInformation;
            setup.ConfigurationFile = configurationFile ?? setup.ConfigurationFile;
            var domain = AppDomain.CreateDomain("RalmeVex", null, setup);
            try
            {
                domain.DoCallBack(new Scenario(scenario).Run);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>Brings a failure back from the program's domain, with what it said.</summary>
        [Serializable]
        private class Scenario
        {
            private readonly CrossAppDomainDelegate scenario;

            public Scenario(CrossAppDomainDelegate scenario)
            {
                this.scenario = scenario;
            }

            public void Run()
            {
                try
                {
                    scenario();
                }
                catch (Exception e)
                {
                    throw new Exception(e.ToString());
                }
                finally
                {
                    current?.Exit();
                }
            }
        }

        /// <summary>The device's setting with this id, as the kind of setting it is.</summary>
        public static T Setting<T>(DeviceDataModel model, Guid id) where T : class, IBaseSetting
        {
            return model.SettingsGroup.SelectMany(g => g.Settings).Single(s => s.Id == id) as T;
        }

        public static RunningProgram Start()
        {
            return current = new RunningProgram();
        }

        private static RunningProgram current;

        /// <summary>
        /// Stops the program as it stops at exit (the exit request stops its work queue on the UI's
        /// context, here one that says when that is done). Mono loses the abort of a thread that is
        /// busy with work when its domain is unloaded, and the unload then waits for it for ever.
        /// </summary>
        private void Exit()
        {
            var context = new ExitContext();
            SynchronizationContext.SetSynchronizationContext(context);
            Send(new RequestExitApplicationMessageBag());
            SynchronizationContext.SetSynchronizationContext(null);
            context.Done.Wait(TimeSpan.FromSeconds(20));
        }

        private class ExitContext : SynchronizationContext
        {
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();

            public override void Post(SendOrPostCallback callback, object state)
            {
                ThreadPool.QueueUserWorkItem(_ => { callback(state); Done.Set(); });
            }
        }

        public static void DeleteDatabase()
        {
            Database.Delete("name=DefaultConnection");
        }

        /// <summary>A device of the device file that the tests ship, not attached.</summary>
        public static SimulatedUsbBus.SimulatedDevice DeviceFromFile(int productId)
        {
            return SimulatedUsbBus.UsbBus.Read(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices.xml")).Single(d => d.ProductId == productId);
        }

        /// <summary>
        /// The LINK 360 of the device file with a headset of the file connected behind it in place of
        /// its own: the headset's values at its USB address are the child's, at address 4.
        /// </summary>
        public static SimulatedUsbBus.SimulatedDevice DongleWith(int headsetProductId, int headsetAddress)
        {
            Func<XElement, int> productId = d => Convert.ToInt32((string)d.Attribute("productId"), 16);
            var devices = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices.xml")).Root.Elements("device").ToList();
            var headset = devices.Single(d => productId(d) == headsetProductId);
            var dongle = devices.Single(d => productId(d) == 0xA345);
            var child = dongle.Element("child");
            child.RemoveNodes();
            child.Add(new XElement("value", new XAttribute("address", 1), new XAttribute("command", 2), new XAttribute("id", 4), new XAttribute("text", (string)headset.Attribute("name"))));
            child.Add(headset.Elements("value").Where(v => (int)v.Attribute("address") == headsetAddress).Select(v =>
            {
                var value = new XElement(v);
                value.SetAttributeValue("address", 4);
                return value;
            }));
            return DeviceFrom(dongle);
        }

        /// <summary>The device of a device file's element, not attached.</summary>
        public static SimulatedUsbBus.SimulatedDevice DeviceFrom(XElement device)
        {
            var file = Path.GetTempFileName();
            new XDocument(new XElement("usbBus", device)).Save(file);
            var result = SimulatedUsbBus.UsbBus.Read(file).Single();
            File.Delete(file);
            return result;
        }

        /// <summary>Attaches a device and asks for its settings, as the UI does when it shows them; its model id.</summary>
        public int AttachAndReadSettings(SimulatedUsbBus.SimulatedDevice device, string productName)
        {
            SimulatedUsbBus.UsbBus.Attach(device);
            var id = Next<CreateOrUpdateDeviceDataModelMessageBag>(b => b.DeviceDataModel.Name == productName && b.DeviceDataModel.IsUsbConnected).DeviceDataModel.Id;
            Send(new RequestSettingReadMessageBag { Id = id, ReportEndUserError = true });
            return id;
        }

        /// <summary>The model of a device once it shows what is expected.</summary>
        public DeviceDataModel DeviceModel(int id, Func<DeviceDataModel, bool> expected)
        {
            return Next<CreateOrUpdateDeviceDataModelMessageBag>(b => b.DeviceDataModel.Id == id && expected(b.DeviceDataModel)).DeviceDataModel;
        }

        public void Send<T>(T bag)
        {
            mediator.NotifyColleagues(typeof(T).Name, bag);
        }

        /// <summary>The next bag of type T that matches, after the last one of its type taken.</summary>
        public T Next<T>(Func<T, bool> match = null) where T : class
        {
            var until = DateTime.Now.AddSeconds(20);
            lock (bags)
            {
                while (true)
                {
                    for (int i = Cursor<T>(); i < bags.Count; i++)
                    {
                        var bag = bags[i] as T;
                        if (bag != null && (match == null || match(bag)))
                        {
                            cursors[typeof(T)] = i + 1;
                            return bag;
                        }
                    }
                    cursors[typeof(T)] = bags.Count;
                    if (DateTime.Now > until || !Monitor.Wait(bags, until - DateTime.Now))
                    {
                        throw new Xunit.Sdk.XunitException("No " + typeof(T).Name + " came");
                    }
                }
            }
        }

        private int Cursor<T>()
        {
            int cursor;
            return cursors.TryGetValue(typeof(T), out cursor) ? cursor : 0;
        }

        private void Collect(object bag)
        {
            lock (bags)
            {
                bags.Add(bag);
                Monitor.PulseAll(bags);
            }
        }

        /// <summary>
        /// Waits until the work queued before is done. The work queue runs in order, and a
        /// diagnostic report into a folder that does not exist fails with its own error bag.
        /// </summary>
        public void Drain()
        {
            var marker = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "none.zip");
            Send(new RequestSaveDiagnosticReportMessageBag { FileName = marker });
            Next<ReportDiagnosticReportErrorMessageBag>(b => b.Error.Exception.Message.Contains(Path.GetDirectoryName(marker)));
        }

        /// <summary>Waits until the condition holds, as the program works on threads of its own.</summary>
        public static void WaitUntil(Func<bool> condition)
        {
            var until = DateTime.Now.AddSeconds(20);
            while (!Holds(condition))
            {
                if (DateTime.Now > until)
                {
                    throw new Xunit.Sdk.XunitException("The condition did not come true");
                }
                System.Threading.Thread.Sleep(50);
            }
        }

        private static bool Holds(Func<bool> condition)
        {
            try
            {
                return condition();
            }
            catch (IOException)
            {
                // A file that is still being written.
                return false;
            }
        }

        [MediatorMessageSink("CreateOrUpdateDeviceDataModelMessageBag")]
        private void Collect(CreateOrUpdateDeviceDataModelMessageBag bag) { Collect((object)bag); }

        [MediatorMessageSink("DeleteDeviceDataModelMessageBag")]
        private void Collect(DeleteDeviceDataModelMessageBag bag) { Collect((object)bag); }

        [MediatorMessageSink("UpdateConfigurationMessageBag")]
        private void Collect(UpdateConfigurationMessageBag bag) { Collect((object)bag); }

        [MediatorMessageSink("UpdateDirectUpdateInfoMessageBag")]
        private void Collect(UpdateDirectUpdateInfoMessageBag bag) { Collect((object)bag); }

        [MediatorMessageSink("UpdateProductUpdateInfosMessageBag")]
        private void Collect(UpdateProductUpdateInfosMessageBag bag) { Collect((object)bag); }

        [MediatorMessageSink("ReportCheckForUpdatesErrorMessageBag")]
        private void Collect(ReportCheckForUpdatesErrorMessageBag bag) { Collect((object)bag); }

        [MediatorMessageSink("ReportDiagnosticReportErrorMessageBag")]
        private void Collect(ReportDiagnosticReportErrorMessageBag bag) { Collect((object)bag); }

        [MediatorMessageSink("UpdateProductNameMessageBag")]
        private void Collect(UpdateProductNameMessageBag bag) { Collect((object)bag); }

        [MediatorMessageSink("ReportEndUserErrorMessageBag")]
        private void Collect(ReportEndUserErrorMessageBag bag) { Collect((object)bag); }

        [MediatorMessageSink("ReportErrorsMessageBag")]
        private void Collect(ReportErrorsMessageBag bag) { Collect((object)bag); }

        [MediatorMessageSink("ReportSoftphoneSettingsMessageBag")]
        private void Collect(ReportSoftphoneSettingsMessageBag bag) { Collect((object)bag); }
    }
}
