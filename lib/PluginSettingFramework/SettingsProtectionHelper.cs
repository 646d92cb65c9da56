/*
 * Decides whether a setting is locked by combining a caller-supplied parameter list with a device
 * password read over IGnProtocol. The password state is read in the constructor and again on each
 * CheckForPassword call, and IsSettingProtected uses the latest result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GnProtocol;
using GnProtocolCommands;
using PluginHelpers;

namespace PluginSettingFramework
{
    public interface ISettingsProtectionHelper
    {
        List<int> XpressProtectedParameters { set; }

        bool IsDevicePasswordProtected { get; }

        bool IsSettingProtected(IPluginSetting setting);

        void CheckForPassword();
    }

    public class SettingsProtectionHelper : ISettingsProtectionHelper
    {
        private readonly ILogger _logger;
        /// <summary>Parameter ids that are locked only while the device has a password.</summary>
        private readonly List<int> _passwordProtectedIds = new List<int> { 4009, 4022, 5061 };
        private readonly List<int> _xpressProtectedParameters = new List<int>();
        private readonly IGnProtocol _gnProtocol;
        private readonly byte _gnpDestinationAddress;

        public SettingsProtectionHelper(ILogger logger, IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            _logger = logger;
            _gnProtocol = gnProtocol;
            _gnpDestinationAddress = gnpDestinationAddress;
            CheckForPassword();
        }

        public bool IsDevicePasswordProtected { get; private set; }

        /// <summary>The setter copies the given ids into the list this helper keeps.</summary>
        public List<int> XpressProtectedParameters
        {
            set
            {
                _xpressProtectedParameters.Clear();
                _xpressProtectedParameters.AddRange(value);
            }
        }

        public bool IsSettingProtected(IPluginSetting setting) => _xpressProtectedParameters.Contains(setting.ParameterId) ||
                                                                  (IsDevicePasswordProtected && _passwordProtectedIds.Contains(setting.ParameterId));

        public void CheckForPassword()
        {
            try
            {
                // True when any returned byte is nonzero; on a read failure the flag is set to true.
                IsDevicePasswordProtected = GnpConfigLoginPassword.Read(_gnProtocol, _gnpDestinationAddress).Any(b => b != 0x00);
            }
            catch (Exception ex)
            {
                _logger.Write("CheckForPassword exception:" + ex.Message);
                IsDevicePasswordProtected = true;
            }
        }
    }
}
