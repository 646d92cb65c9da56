/*
 * Holds the single Autofac container that the plug-in resolves all its services from, and builds
 * it lazily on the first read unless one was assigned first. The device, HID device and protocol
 * are registered as externally owned, so the container never disposes them and
 * PluginDevice.Dispose has to. The logger is one shared instance, and every other service is
 * created new for each resolution.
 */
using System.Diagnostics.CodeAnalysis;
using GnProtocol;
using GnProtocolOverUsbHid;
using UsbHidDevice;
using UsbHidDeviceInterface;
using Autofac;
using DevicePluginInterface;
using PluginHelpers;
using EVOLVE30_II.Settings;
using SettingsPersister;

namespace EVOLVE30_II
{
    [ExcludeFromCodeCoverage]
    public static class IocContainer
    {
        #region Public Properties

        public static IContainer Container
        {
            get
            {
                if (container == null)
                {
                    var builder = new ContainerBuilder();

                    builder.RegisterType<PluginDevice>().As<IDevicePlugin>().ExternallyOwned();

                    builder.RegisterType<Settings.Settings>().As<ISettings>();
                    builder.RegisterType<SettingsOffline>().As<ISettingsOffline>();

                    builder.RegisterType<UsbHidDevice.UsbHidDevice>().As<IUsbHidDevice>().ExternallyOwned();
                    builder.RegisterType<GnProtocolOverUsbHid.GnProtocolOverUsbHid>().As<IGnProtocol>().ExternallyOwned();

                    builder.RegisterType<SettingsPersister.SettingsPersister>().As<ISettingsPersister>();

                    builder.RegisterType<LoggerWrapper>().As<ILogger>().SingleInstance();

                    builder.RegisterType<WorkQueue>().As<IWorkQueue>();

                    container = builder.Build();
                }
                return container;
            }

            // Assigning replaces the container for all later resolutions; assigning null makes the
            // next read build the default one again.
            set { container = value; }
        }
        #endregion

        #region Private Fields
        private static IContainer container;
        #endregion
    }
}
