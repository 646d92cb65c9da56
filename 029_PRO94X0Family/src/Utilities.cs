/*
 * Turns the codes the base reports into the text the settings show: DECT and language pack
 * regions, languages (Windows language ids), electronic hook lifter protocols, and a value with
 * its service pack level. A code without a name is shown as its number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PRO94X0Family
{
    static class Utilities
    {
        private static readonly Dictionary<int, string> DectRegionNames = new Dictionary<int, string>
        {
            { 0, "Europe" }, { 1, "USA and Canada" }, { 2, "Latin America" }, { 3, "Japan" }, { 4, "Taiwan" }, { 5, "Australia and New Zealand" }
        };

        private static readonly Dictionary<int, string> RegionNames = new Dictionary<int, string>
        {
            { 0, "Europe" }, { 1, "North America" }, { 2, "Latin America" }, { 3, "Asia Pacific" }
        };

        private static readonly Dictionary<int, string> EhookProtocolNames = new Dictionary<int, string>
        {
            { 0, "None" }, { 1, "RHL" }, { 2, "DHSG" }, { 3, "MSH" }, { 4, "Cisco" }, { 5, "Alcatel" }, { 6, "Siemens" }, { 7, "Avaya" }
        };

        public static string GetDectRegionName(int region)
        {
            return Name(DectRegionNames, region);
        }

        public static string GetRegionName(int region)
        {
            return Name(RegionNames, region);
        }

        public static string GetEhookProtocolName(int protocol)
        {
            return Name(EhookProtocolNames, protocol);
        }

        public static string GetLanguageName(int languageId)
        {
            try
            {
                return CultureInfo.GetCultureInfo(languageId).EnglishName;
            }
            catch (ArgumentException)
            {
                return languageId.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>The value (first byte) and its service pack level (second byte), e.g. "12 SP 4".</summary>
        public static string GetValueAndServicePackString(byte[] valueAndServicePack)
        {
            return valueAndServicePack.Length > 1
                ? string.Format("{0} SP {1}", valueAndServicePack[0], valueAndServicePack[1])
                : valueAndServicePack[0].ToString(CultureInfo.InvariantCulture);
        }

        private static string Name(Dictionary<int, string> names, int code)
        {
            string name;
            return names.TryGetValue(code, out name) ? name : code.ToString(CultureInfo.InvariantCulture);
        }
    }
}
