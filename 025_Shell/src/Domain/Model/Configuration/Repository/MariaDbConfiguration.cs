using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using MySql.Data.Entity;
using MySql.Data.MySqlClient;

namespace Shell.Domain.Model.Configuration.Repository
{
    /// <summary>
    /// The Entity Framework configuration that App.config names. The MySQL connector (6.9) predates
    /// MariaDB 10.6, which names the 3-byte UTF-8 character set "utf8mb3"; the connector knows it
    /// only as "utf8" and fails to read any text column without this mapping.
    /// </summary>
    public class MariaDbConfiguration : MySqlEFConfiguration
    {
        static MariaDbConfiguration()
        {
            var charSetMap = typeof(MySqlConnection).Assembly.GetType("MySql.Data.MySqlClient.CharSetMap", true);
            RuntimeHelpers.RunClassConstructor(charSetMap.TypeHandle);
            var mapping = (IDictionary)charSetMap.GetField("mapping", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            lock (mapping)
            {
                if (!mapping.Contains("utf8mb3"))
                {
                    mapping["utf8mb3"] = mapping["utf8"];
                }
            }
        }
    }
}
