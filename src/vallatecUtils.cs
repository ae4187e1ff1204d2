using System;
using System.Text.RegularExpressions;

namespace vallatecUtils
{

    public static class Extensions
    {
        // Two uppercase hex digits a byte, no separator: { 0x48, 0x0A } gives "480A".
        public static string ByteArrayToHexString(this byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        // A colon between each pair of characters: "001122AABBCC" gives "00:11:22:AA:BB:CC".
        public static string MacWithColons(this string mac)
        {
            return Regex.Replace(mac, "(..)(?!$)", "$1:");
        }
    }
}
