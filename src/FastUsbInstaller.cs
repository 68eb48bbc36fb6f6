using System;
using System.Management;

namespace MelbeVo
{
    /// <summary>
    /// Installs Windows' built-in raw driver and a printer queue on a port. The LAN installer
    /// creates its TCP/IP port first and then comes through Install as well.
    /// </summary>
    internal static class FastUsbInstaller
    {
        private const string DriverName = "Generic / Text Only";

        public static CoreResult PrepareQueue(string model, string port, string customPrinterName)
        {
            return Install(model, port, customPrinterName);
        }

        /// <summary>
        /// The message ends with "Chọn máy in đích: name", which MainForm reads for the success
        /// dialog.
        /// </summary>
        public static CoreResult Install(string model, string port, string printerName)
        {
            try
            {
                EnsureDriver();
                string queue = EnsureQueue(model, port, printerName);
                return new CoreResult(true, "OK", "Đã cài driver " + DriverName + " cho cổng " + port + ".\r\nChọn máy in đích: " + queue);
            }
            catch (Exception ex)
            {
                return CoreResult.Fail("Không tạo được máy in cho cổng " + port + ". " + ex.Message);
            }
        }

        /// <summary>
        /// Backslashes and single quotes are escaped as in FastUsbPrinter's queries, so the value
        /// can sit inside a quoted WQL string literal.
        /// </summary>
        internal static string WqlString(string value)
        {
            return "'" + (value ?? "").Replace("\\", "\\\\").Replace("'", "\\'") + "'";
        }

        internal static bool Exists(string query)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            {
                foreach (ManagementObject found in searcher.Get())
                {
                    return true;
                }
            }
            return false;
        }

        private static void EnsureDriver()
        {
            if (Exists("SELECT Name FROM Win32_PrinterDriver WHERE Name LIKE " + WqlString(DriverName + "%"))) return;
            using (ManagementClass drivers = new ManagementClass("Win32_PrinterDriver"))
            using (ManagementObject driver = drivers.CreateInstance())
            {
                driver["Name"] = DriverName;
                object code = drivers.InvokeMethod("AddPrinterDriver", new object[] { driver });
                if (Convert.ToUInt32(code) != 0)
                {
                    throw new InvalidOperationException("Không cài được driver " + DriverName + ". Win32=" + code);
                }
            }
        }

        /// <summary>
        /// A queue already on the port is reused. A new one takes the base name, or "base - N" with
        /// the lowest free N from 2 when a queue on another port holds that name.
        /// </summary>
        private static string EnsureQueue(string model, string port, string printerName)
        {
            string baseName = FastUsbPrinter.CleanPrinterName(printerName, model == "58" ? "Lormelin 58mm" : "Lormelin 80mm");
            string queue = FastUsbPrinter.FindLormelinQueueForPort(baseName, port);
            if (!string.IsNullOrWhiteSpace(queue)) return queue;

            queue = baseName;
            for (int number = 2; Exists("SELECT Name FROM Win32_Printer WHERE Name=" + WqlString(queue)); number++)
            {
                queue = baseName + " - " + number;
            }
            using (ManagementClass printers = new ManagementClass("Win32_Printer"))
            using (ManagementObject printer = printers.CreateInstance())
            {
                printer["Name"] = queue;
                printer["DeviceID"] = queue;
                printer["DriverName"] = DriverName;
                printer["PortName"] = port;
                printer.Put();
            }
            return queue;
        }
    }
}
