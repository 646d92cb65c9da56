using System;
using System.Collections.Concurrent;
using System.Data.Entity;
using Shell.Domain.DataTransferObjects;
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
        private readonly BlockingCollection<object> bags = new BlockingCollection<object>();

        private RunningProgram()
        {
            // The WPF application makes pack:// URIs known at its start.
            System.IO.Packaging.PackUriHelper.UriSchemePack.ToString();
            mediator.Register(this);
            Model = new ModelCollection();
        }

        public ModelCollection Model { get; private set; }

        public static void Run(CrossAppDomainDelegate scenario)
        {
            var domain = AppDomain.CreateDomain("RalmeVex", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(scenario);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        public static RunningProgram Start()
        {
            return new RunningProgram();
        }

        public static void DeleteDatabase()
        {
            Database.Delete("name=DefaultConnection");
        }

        public void Send<T>(T bag)
        {
            mediator.NotifyColleagues(typeof(T).Name, bag);
        }

        /// <summary>The next bag of type T that matches, among those sent since the last one taken.</summary>
        public T Next<T>(Func<T, bool> match = null)
        {
            var until = DateTime.Now.AddSeconds(20);
            object bag;
            while (bags.TryTake(out bag, until - DateTime.Now > TimeSpan.Zero ? until - DateTime.Now : TimeSpan.Zero))
            {
                if (bag is T && (match == null || match((T)bag)))
                {
                    return (T)bag;
                }
            }
            throw new Xunit.Sdk.XunitException("No " + typeof(T).Name + " came");
        }

        [MediatorMessageSink("CreateOrUpdateDeviceDataModelMessageBag")]
        private void Collect(CreateOrUpdateDeviceDataModelMessageBag bag) { bags.Add(bag); }

        [MediatorMessageSink("DeleteDeviceDataModelMessageBag")]
        private void Collect(DeleteDeviceDataModelMessageBag bag) { bags.Add(bag); }

        [MediatorMessageSink("UpdateConfigurationMessageBag")]
        private void Collect(UpdateConfigurationMessageBag bag) { bags.Add(bag); }

        [MediatorMessageSink("UpdateDirectUpdateInfoMessageBag")]
        private void Collect(UpdateDirectUpdateInfoMessageBag bag) { bags.Add(bag); }

        [MediatorMessageSink("UpdateProductUpdateInfosMessageBag")]
        private void Collect(UpdateProductUpdateInfosMessageBag bag) { bags.Add(bag); }

        [MediatorMessageSink("ReportCheckForUpdatesErrorMessageBag")]
        private void Collect(ReportCheckForUpdatesErrorMessageBag bag) { bags.Add(bag); }

        [MediatorMessageSink("ReportDiagnosticReportErrorMessageBag")]
        private void Collect(ReportDiagnosticReportErrorMessageBag bag) { bags.Add(bag); }

        [MediatorMessageSink("UpdateProductNameMessageBag")]
        private void Collect(UpdateProductNameMessageBag bag) { bags.Add(bag); }

        [MediatorMessageSink("ReportErrorsMessageBag")]
        private void Collect(ReportErrorsMessageBag bag) { bags.Add(bag); }
    }
}
