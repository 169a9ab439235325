using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace VelneVik.Helpers
{
    public static class HardwareHelper
    {
        /// <summary>
        /// The result is the MD5 of "MachineGuid|MAC" as 32 lowercase hex characters. Neither part
        /// throws. With no usable adapter the input becomes "guid|", so the ID changes if the
        /// chosen adapter changes.
        /// </summary>
        public static string GetHardwareId()
        {
            string guid = GetMachineGuid();
            string mac = GetMacAddress();
            return ComputeMd5(string.Join("|", guid, mac));
        }

        private static string GetMachineGuid()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                // A missing key or value, or a refused registry read, yields MACHINE_UNKNOWN.
                return key?.GetValue("MachineGuid")?.ToString() ?? "MACHINE_UNKNOWN";
            }
            catch (Exception)
            {
                return "MACHINE_UNKNOWN";
            }
        }

        private static string ComputeMd5(string input)
        {
            using var md5 = MD5.Create();
            byte[] inputBytes = Encoding.ASCII.GetBytes(input);
            byte[] hashBytes = md5.ComputeHash(inputBytes);
            return BitConverter.ToString(hashBytes).Replace("-", "").ToLower();
        }

        public static string GetMacAddress()
        {
            try
            {
                var interfaces = NetworkInterface.GetAllNetworkInterfaces();
                // The first adapter that passes the filters wins, in the order the system lists
                // adapters.
                foreach (var ni in interfaces)
                {
                    if (ni.OperationalStatus == OperationalStatus.Up &&
                        ni.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                        ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    {
                        string description = ni.Description ?? "";
                        // 排除虚拟网卡
                        if (!description.Contains("Virtual", StringComparison.OrdinalIgnoreCase) &&
                            !description.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase) &&
                            !description.Contains("VirtualBox", StringComparison.OrdinalIgnoreCase) &&
                            !description.Contains("VMware", StringComparison.OrdinalIgnoreCase) &&
                            !description.Contains("TAP-", StringComparison.OrdinalIgnoreCase) &&
                            !description.Contains("Tunnel", StringComparison.OrdinalIgnoreCase))
                        {
                            // Twelve hex digits become dash pairs: 001A2B3C4D5E gives
                            // 00-1A-2B-3C-4D-5E. Shorter addresses are skipped.
                            string mac = ni.GetPhysicalAddress().ToString();
                            if (!string.IsNullOrEmpty(mac) && mac.Length >= 12)
                            {
                                return string.Join("-", Enumerable.Range(0, 6)
                                    .Select(i => mac.Substring(i * 2, 2))).ToUpperInvariant();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // Empty when no adapter qualifies or enumeration throws.
            return "";
        }
    }
}
