/*
 * Deep-copies an object by writing it into memory with a DataContractSerializer and reading it
 * back.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.Serialization;

namespace Shell.Technical_Services
{
    /// <summary>
    /// Helper operators for objects.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class ObjectHelper
    {
        /// <summary>
        /// Does a deep copy of a supplied object through serialization.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj">The object to clone.</param>
        public static T DeepClone<T>(T obj)
        {
            if (obj == null)
            {
                return obj;
            }

            using (var ms = new MemoryStream())
            {
                // Uses the runtime type so that derived instances round-trip, allows up to
                // int.MaxValue objects, and preserves object references so shared and cyclic
                // references survive the copy.
                var serializer = new DataContractSerializer(obj.GetType(), null, int.MaxValue, false, true, null);
                serializer.WriteObject(ms, obj);
                // Rewinds the stream so that reading starts at the beginning of the written data.
                ms.Position = 0;

                return (T)serializer.ReadObject(ms);
            }
        }
    }
}
