/*
 * Converts between hex text and bytes, and reads the entry assembly's informational version for
 * the User-Agent.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Plutonium.Updater.Core
{
    public class Utils
    {
        /// <summary>
        /// Takes two characters at each even offset, e.g. "0aFF" gives {0x0A, 0xFF}.
        /// </summary>
        public static byte[] ParseHexString(string hex)
        {
            return (from x in Enumerable.Range(0, hex.Length)
                    where x % 2 == 0
                    select Convert.ToByte(hex.Substring(x, 2), 16)).ToArray();
        }

        public static string ToHexString(byte[] data, bool upperCase = false)
        {
            // BitConverter yields dashed upper-case pairs such as "0A-FF"; dashes are stripped.
            string hexString = BitConverter.ToString(data).Replace("-", "");
            return upperCase ? hexString : hexString.ToLower();
        }

        public static string GetVersion()
        {
            return Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
        }
    }
}
