using System;
using System.Text;

namespace GnProtocol
{
    /// <summary>Reads the values carried in GN protocol data.</summary>
    public static class GnpDataSerializer
    {
        /// <summary>
        /// The text from <paramref name="offset"/>: after a length byte when
        /// <paramref name="lengthPrefixed"/>, else up to the first zero byte or the end.
        /// </summary>
        public static string DeserializeAsciiString(byte[] data, int offset, bool lengthPrefixed)
        {
            return Deserialize(Encoding.ASCII, data, offset, lengthPrefixed);
        }

        public static string DeserializeUtf8String(byte[] data, int offset, bool lengthPrefixed)
        {
            return Deserialize(Encoding.UTF8, data, offset, lengthPrefixed);
        }

        private static string Deserialize(Encoding encoding, byte[] data, int offset, bool lengthPrefixed)
        {
            int start = lengthPrefixed ? offset + 1 : offset;
            int count;
            if (lengthPrefixed)
            {
                count = data[offset];
                if (start + count > data.Length)
                {
                    throw new FormatException("GN protocol string is longer than its data");
                }
            }
            else
            {
                int end = Array.IndexOf(data, (byte)0, start);
                count = (end < 0 ? data.Length : end) - start;
            }
            return encoding.GetString(data, start, count);
        }
    }
}
