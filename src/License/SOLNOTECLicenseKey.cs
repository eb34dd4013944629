/*
 * Derives a licence key from a DLL name and the processor's MAC address. getKey upper-cases both,
 * joins them with '|' and hashes the UTF-16 bytes through CPLLCMD5.computeHex. It then formats the
 * first 28 characters of the result into dash-separated groups. MAC reads the address of Ethernet
 * adapter 0.
 */
using Crestron.SimplSharp;
using System.Text;
using System;

namespace SOLNOTEC.License
{
    public static class SOLNOTECLicenseKey
    {
        public static Action<string>? onConsole;
        public static Action<string, Exception>? onException;
        /// <summary>
        /// Returns the address trimmed and upper-cased, or an empty string on failure.
        /// </summary>
        public static string MAC()
        {
            onConsole?.Invoke("SOLNOTECLicenseKey.MAC()");
            try
            {
                string mac = (CrestronEthernetHelper.GetEthernetParameter(
                    CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0) ?? string.Empty).Trim().ToUpperInvariant();
                if (mac == string.Empty) onConsole?.Invoke("SOLNOTECLicenseKey.MAC(): 00:11:22:33:44:55 MAC displayed if no license");
                return mac;
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECLicenseKey.MAC()", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Any failure, including a hash shorter than 28 characters, is reported and returns an
        /// empty string.
        /// </summary>
        public static string getKey(string dll, string mac)
        {
            onConsole?.Invoke($"SOLNOTECLicenseKey.getKey(1) dll:{dll}");
            try
            {
                return hex(salted(dll, mac));
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECLicenseKey.getKey()", ex);
            }
            return string.Empty;
        }

        static string salted(string dll, string mac)
        {
            onConsole?.Invoke($"SOLNOTECLicenseKey.salted(1) dll:{dll}");
            string text = dll.ToUpperInvariant() + "|" + mac.ToUpperInvariant();
            Encoder encoder = Encoding.Unicode.GetEncoder();
            // Encoding.Unicode uses two bytes per UTF-16 char, so twice the length holds the whole
            // text.
            byte[] bytes = new byte[text.Length * 2];
            encoder.GetBytes(text.ToCharArray(), 0, text.Length, bytes, 0, true);
            return Support.CPLLCMD5.computeHex(bytes, true);
        }

        /// <summary>
        /// Produces seven groups of four with six dashes, 34 characters in all. A hash starting
        /// "0123456789abcdef0123456789ab" yields "0123-4567-89ab-cdef-0123-4567-89ab". The break
        /// skips the dash after the last group, and fileKey later upper-cases such a key and
        /// accepts it.
        /// </summary>
        static string hex(string hash)
        {
            onConsole?.Invoke("SOLNOTECLicenseKey.hex()");
            StringBuilder sb = new StringBuilder();
            for (int j = 0; j < 28; j += 4)
            {
                int i = 0;
                for (i = j; i < 4 + j; i++)
                {
                    sb.Append(hash[i]);
                }
                if (i == 28)
                    break;
                sb.Append('-');
            }
            return sb.ToString();
        }
    }
}
