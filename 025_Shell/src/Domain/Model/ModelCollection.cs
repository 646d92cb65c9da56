/*
 * Builds the whole domain model by hand and then boots it. The constructor creates each service
 * after the ones it takes as arguments: messaging first, then the plug-in parts, USB scanning,
 * configuration and error reporting, and last the domain service that ties them together. All of
 * them share one work queue, one configuration and one error-reporting service. After the queue
 * starts, Boot starts the scanners and services on a background task, so the constructor returns
 * before any device scanning begins.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using ChildDeviceScannerInterface;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Shell.Domain.Model.CheckForUpdateService;
using Shell.Domain.Model.Configuration;
using Shell.Domain.Model.Configuration.Repository;
using Shell.Domain.Model.DevicePluginMergeService;
using Shell.Domain.Model.DevicePluginService;
using Shell.Domain.Model.DomainService;
using Shell.Domain.Model.Environment;
using Shell.Domain.Model.ErrorReportingService;
using Shell.Domain.Model.MEFParts;
using Shell.Domain.Model.OfflineDeviceScanner;
using Shell.Domain.Model.SoftphoneIntegrationService;
using Shell.Domain.Synchronization;
using Shell.Technical_Services.Messaging;
using UsbDeviceScanner;

namespace Shell.Domain.Model
{
	[ExcludeFromCodeCoverage]
	public class ModelCollection : IModelCollection
	{
		private IMEFParts mefParts;
		private UsbDeviceScannerInterface.IUsbDeviceScanner usbDeviceScanner;
		private IDevicePluginService devicePluginService;
		private IDevicePluginMergeService devicePluginMergeService;
		private ISoftphoneIntegrationService softphoneIntegrationService;
		private IConfiguration configuration;
		private Environment.IEnvironment environment;
		private IDomainService domainService;
		private IOfflineDeviceScanner offlineDeviceScanner;
		private IChildDeviceScanner wirelessDeviceScanner;
		private IErrorReportingService errorReportingService;
		private ICheckForUpdateService checkForUpdateService;
		private IWorkQueue workQueue;
		private IMediatorFacade mediatorFacade;

		public ModelCollection()
		{
			Logger.Write("Start creating domain model instances");
			var sw = new Stopwatch();
			sw.Start();

			mediatorFacade = new MediatorFacade();

			mefParts = new MEFParts.MEFParts();
			usbDeviceScanner = new UsbDeviceScanner.UsbDeviceScanner();

			// Configuration comes before error reporting because the error-reporting service takes
			// it as an argument.
			configuration = new Configuration.Configuration(new GeneralSettingsAccess(), new CachedDeviceAccess());
			errorReportingService = new ErrorReportingService.ErrorReportingService(configuration, mediatorFacade);
			environment = new Environment.Environment();
			// The work queue reports through errorReportingService and can use environment, so
			// both are created first.
			workQueue = new WorkQueue(environment, errorReportingService);
			// The child scanner watches only the two dongle product ids given here and relies on
			// the shared USB scanner to find those dongles.
			wirelessDeviceScanner = new ChildDeviceScanner.ChildDeviceScanner(
				new[] { DevicePluginService.DevicePluginService.LINK_360_MS_PID, DevicePluginService.DevicePluginService.LINK_360_UC_PID },
				usbDeviceScanner, new ChildDeviceScannerLogger());
			offlineDeviceScanner = new OfflineDeviceScanner.OfflineDeviceScanner(configuration, errorReportingService);
            devicePluginService = new DevicePluginService.DevicePluginService(mefParts, workQueue, usbDeviceScanner, offlineDeviceScanner, wirelessDeviceScanner, configuration, errorReportingService);
			devicePluginMergeService = new DevicePluginMergeService.DevicePluginMergeService(workQueue, devicePluginService, errorReportingService, configuration);
			softphoneIntegrationService = new SoftphoneIntegrationService.SoftphoneIntegrationService(mefParts, workQueue, mediatorFacade, usbDeviceScanner, errorReportingService, devicePluginService, configuration);
			checkForUpdateService = new CheckForUpdateService.CheckForUpdateService(workQueue, configuration, mediatorFacade);
			domainService = new DomainService.DomainService(workQueue, mediatorFacade, devicePluginMergeService, softphoneIntegrationService, devicePluginService, checkForUpdateService, configuration, environment, errorReportingService);
			// The queue starts before Boot, so it is already running when the services that share
			// it are started.
			workQueue.Start();
			sw.Stop();
			TimeSpan ts = sw.Elapsed;
			// The format shows minutes, seconds and hundredths, e.g. 1.234 s gives Milliseconds
			// 234, 234 / 10 = 23, and the text "00:01.23". Whole hours are not shown.
			Logger.Write(String.Format("Domain model instances created. Time: {0:00}:{1:00}.{2:00}", ts.Minutes, ts.Seconds, ts.Milliseconds / 10));

			Boot();
		}

		private void Boot()
		{
			// The start-up steps run in this order on a thread-pool task. The scanners start
			// before the plug-in service initializes, and the softphone and merge services follow
			// the plug-in service they depend on. An exception at any step skips every later step.
			var bootTask = Task.Factory.StartNew(() =>
			                                     	{
			                                     		Logger.Write("Starting the business logic");
			                                     		var sw = new Stopwatch();
			                                     		sw.Start();

			                                     		usbDeviceScanner.Start();
			                                     		wirelessDeviceScanner.Start();
			                                     		offlineDeviceScanner.Start();
			                                     		devicePluginService.Initialize();
			                                     		softphoneIntegrationService.Start();
			                                     		devicePluginMergeService.Initialize();
			                                     		checkForUpdateService.Start();
			                                     		sw.Stop();
			                                     		TimeSpan ts = sw.Elapsed;
			                                     		Logger.Write(String.Format("Business logic started. Time: {0:00}:{1:00}.{2:00}", ts.Minutes, ts.Seconds, ts.Milliseconds / 10));
			                                     	});
			// This continuation runs only when the task faults, and reading its Exception also
			// marks the fault as observed.
			bootTask.ContinueWith(o =>
			                      	{
			                      		if (o.Exception != null)
			                      		{
			                      			// The task wraps the failure in an AggregateException,
			                      			// so its first inner exception is the one reported.
			                      			errorReportingService.ReportError(o.Exception.InnerException, "Business logic startup", true);
			                      		}
			                      	}, TaskContinuationOptions.OnlyOnFaulted);
		}
	}
}
