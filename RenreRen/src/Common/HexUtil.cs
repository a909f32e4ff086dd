/*
 * Converts a hexadecimal string into bytes, two characters per byte, parsed with the invariant
 * culture.
 */
using System;
using System.Globalization;

namespace RenreRen.Common
{
    public static class HexUtil
    {
        public static byte[] ToByteArray(String hexString)
        {
            // An odd length throws ArgumentException, and a null string throws when Length is
            // read.
            if (hexString.Length % 2 != 0)
                throw new ArgumentException(String.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "The binary key cannot have an odd number of digits: {0}", hexString));

            byte[] bytes = new byte[hexString.Length / 2];
            for (int index = 0; index < bytes.Length; ++index)
            {
                // For example, "0AFF" gives index 0 → "0A" = 10 and index 1 → "FF" = 255. A
                // non-hex pair makes Byte.Parse throw FormatException.
                string s = hexString.Substring(index * 2, 2);
                bytes[index] = Byte.Parse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }

            return bytes;
        }
    }
}
