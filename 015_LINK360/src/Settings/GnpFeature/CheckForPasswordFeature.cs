/*
 * Reports whether the device at the given GNP address has a login password set. It reads the
 * stored password bytes, and any nonzero byte counts as a password.
 */
using System;
using GnProtocol;
using System.Linq;
using GnProtocolCommands;
using PluginHelpers;

namespace LINK360.Settings.GnpFeature
{
    static class CheckForPasswordFeature
    {
        public static bool CheckForPassword(IGnProtocol gnProtocol, byte gnpDestinationAddress, ILogger logger)
        {
            try
            {
                byte[] res = GnpConfigLoginPassword.Read(gnProtocol, gnpDestinationAddress);
                // All-zero bytes, or an empty result, mean no password.
                if (res.Any(t => t != 0))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                // A failed read is logged and treated as if a password were present.
                logger.Write("LINK 360: CheckforPassword exception:" + ex.Message);
                return true;
            }
            return false;
        }
    }
}
