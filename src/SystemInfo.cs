using System;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace EvtaNix.Launcher
{
    /// <summary>What the login tells the server about this PC, so bans and support can tell PCs apart.</summary>
    internal static class Device
    {
        /// <summary>This PC's identifier: Windows' machine id (or, where there is none, the machine name) with the network
        /// adapters, hashed. The same on every start.</summary>
        public static string Hwid
        {
            get
            {
                string id = null;
                try
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                        id = key?.GetValue("MachineGuid") as string;
                }
                catch (Exception) { }
                using (var sha = SHA256.Create())
                {
                    byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes((id ?? Environment.MachineName) + "|" + Macs));
                    return BitConverter.ToString(h, 0, 16).Replace("-", "");
                }
            }
        }

        /// <summary>The MAC addresses of the network adapters, sorted, comma separated.</summary>
        public static string Macs
        {
            get
            {
                try
                {
                    return string.Join(",", NetworkInterface.GetAllNetworkInterfaces()
                        .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                        .Where(b => b.Length == 6 && b.Any(x => x != 0))
                        .Select(b => BitConverter.ToString(b))
                        .Distinct().OrderBy(m => m));
                }
                catch (Exception) { return ""; }
            }
        }
    }

    internal static class SystemInfo
    {
        /// <summary>One line: Windows, CPU, memory, graphics, free space for the game and the display scaling.</summary>
        public static string Summary(string gameDir)
        {
            string cpu = Wmi("Win32_Processor", "Name");
            string memory = Wmi("Win32_ComputerSystem", "TotalPhysicalMemory");
            string gpu = Wmi("Win32_VideoController", "Name");
            long free = GameFolder.FreeSpace(gameDir);
            return Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? ", 64-bit" : ", 32-bit")
                + "; CPU " + (cpu.Length > 0 ? cpu + ", " : "") + Environment.ProcessorCount + " threads"
                + "; memory " + (long.TryParse(memory, out long bytes) ? Updater.Gb(bytes) : "unknown")
                + "; graphics " + (gpu.Length > 0 ? gpu : "unknown")
                + "; free for the game " + (free >= 0 ? Updater.Gb(free) : "unknown")
                + "; " + Scaling.Describe();
        }

        // The first instance's property, "" where WMI can't say (it isn't there off Windows).
        private static string Wmi(string cls, string property)
        {
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT " + property + " FROM " + cls))
                    foreach (ManagementBaseObject o in s.Get())
                        using (o) return Convert.ToString(o[property])?.Trim() ?? "";
            }
            catch (Exception) { }
            return "";
        }
    }
}
