// Stand-in for the Plugin.BLE package's extensions: reads the serial (hex bytes such as 0A-0B) that a simulated TopSpin helmet is switched on with.
using System.Globalization;

namespace Plugin.BLE.Abstractions.Extensions
{
    public static class HexExtensions
    {
        // The bytes of text such as "0A-0b", or null if it isn't hex bytes.
        public static byte[] ToHexBytes(this string text)
        {
            var parts = text.Split('-');
            var bytes = new byte[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Length != 2 || !byte.TryParse(parts[i], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
                {
                    return null;
                }
            }
            return bytes;
        }
    }
}
