using System;
using System.Management;

namespace MelbeVo
{
    internal static class FastLanInstaller
    {
        /// <summary>
        /// Creates the Standard TCP/IP port IP_address (RAW, 9100) when Windows does not have it,
        /// then the driver and the queue on it as for USB.
        /// </summary>
        public static CoreResult Install(string model, string ip, string printerName)
        {
            string port = "IP_" + ip;
            try
            {
                if (!FastUsbInstaller.Exists("SELECT Name FROM Win32_TCPIPPrinterPort WHERE Name=" + FastUsbInstaller.WqlString(port)))
                {
                    using (ManagementClass ports = new ManagementClass("Win32_TCPIPPrinterPort"))
                    using (ManagementObject tcpPort = ports.CreateInstance())
                    {
                        tcpPort["Name"] = port;
                        tcpPort["HostAddress"] = ip;
                        tcpPort["PortNumber"] = (uint)CoreRunner.PrinterPort;
                        tcpPort["Protocol"] = 1u;
                        tcpPort.Put();
                    }
                }
            }
            catch (Exception ex)
            {
                return CoreResult.Fail("Không tạo được cổng máy in " + port + ". " + ex.Message);
            }
            return FastUsbInstaller.Install(model, port, printerName);
        }
    }
}
