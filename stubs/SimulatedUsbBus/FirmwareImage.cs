// STAND-IN: what a simulated device makes of a firmware image and of a DFU file (see UsbBus.cs).
// A simulated image starts with a text line whose last word is the version of the firmware it
// holds; "<unit address> <value id> <version>" names the GN protocol identity value it sets
// instead of the version of the device's own firmware. A DFU file is the image followed by the
// standard 16-byte DFU suffix (device, product and vendor id, DFU version, "UFD", length, CRC);
// the engines take the image's first line as the file's comment.
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace SimulatedUsbBus
{
    public class FirmwareImage
    {
        public FirmwareImage(byte[] image)
        {
            var words = Comment(image).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Version = new Version(words.Last());
            int address, id;
            if (words.Length >= 3 && int.TryParse(words[0], out address) && int.TryParse(words[1], out id))
            {
                Address = address;
                ValueId = id;
            }
            else
            {
                ValueId = 3;
            }
        }

        public Version Version { get; private set; }
        public int? Address { get; private set; }
        public int ValueId { get; private set; }

        /// <summary>The first text line of an image.</summary>
        public static string Comment(byte[] image)
        {
            var end = Array.FindIndex(image, b => b == '\n' || b == 0);
            return Encoding.ASCII.GetString(image, 0, end < 0 ? image.Length : end).Trim();
        }

        /// <summary>Reads a DFU file: false when it has no DFU suffix.</summary>
        public static bool ReadDfuFile(string file, out int vendorId, out int productId, out byte[] image)
        {
            var bytes = File.ReadAllBytes(file);
            vendorId = productId = 0;
            image = null;
            int n = bytes.Length - 16;
            if (n < 0 || bytes[n + 8] != 'U' || bytes[n + 9] != 'F' || bytes[n + 10] != 'D' || bytes[n + 11] != 16)
            {
                return false;
            }
            productId = bytes[n + 2] | bytes[n + 3] << 8;
            vendorId = bytes[n + 4] | bytes[n + 5] << 8;
            image = bytes.Take(n).ToArray();
            return true;
        }
    }
}
