/*
 * Carries out MainForm's actions by name, and the usb flag chooses between the USB classes and the
 * LAN path. A scan starts one TCP probe per candidate address on the printer port, all at once,
 * then waits for every one and lists those that accepted. The LAN test print writes
 * ReceiptPayload's check receipt over a raw socket, and a LAN install goes through
 * FastLanInstaller.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace MelbeVo
{
    /// <summary>
    /// Runs the actions that MainForm hands off, in process.
    /// </summary>
    internal static class CoreRunner
    {
        /// <summary>
        /// The raw printing port, which FastLanInstaller also uses for the TCP/IP ports it creates.
        /// </summary>
        internal const int PrinterPort = 9100;
        /// <summary>
        /// The wait for each address during a scan; an address that has not accepted by then counts
        /// as silent.
        /// </summary>
        private const int ScanTimeoutMs = 700;
        private const int PrintTimeoutMs = 3000;

        /// <summary>
        /// ip is read only when usb is false and usbPort only when it is true; ScanLan uses none of
        /// the arguments.
        /// </summary>
        public static CoreResult Run(string action, string model, string connection, string ip, string usbPort, string printerName, bool usb)
        {
            switch (action)
            {
                case "ScanLan":
                    return ScanLan();
                case "TestPrint":
                    return usb ? FastUsbPrinter.TryPrintTestViaQueue(model, usbPort, printerName) : TestPrintLan(model, ip, printerName);
                case "Install":
                    return usb ? FastUsbInstaller.Install(model, usbPort, printerName) : FastLanInstaller.Install(model, ip, printerName);
                default:
                    return CoreResult.Fail("Không hỗ trợ thao tác " + action + ".");
            }
        }

        /// <summary>
        /// Tries port 9100 on .1 to .254 of every subnet at once. The message lists the addresses
        /// that answered, comma-separated, or is empty.
        /// </summary>
        private static CoreResult ScanLan()
        {
            // Every probe starts before any is awaited, so two prefixes put 508 connection
            // attempts in flight at once.
            List<Task<string>> probes = new List<Task<string>>();
            foreach (string prefix in ScanPrefixes())
            {
                for (int host = 1; host <= 254; host++)
                {
                    probes.Add(Probe(prefix + "." + host));
                }
            }
            Task.WaitAll(probes.ToArray());
            List<string> found = new List<string>();
            foreach (Task<string> probe in probes)
            {
                // Probes are read in creation order, so hits come out by prefix and then host
                // number, not by the time they answered.
                if (probe.Result != null) found.Add(probe.Result);
            }
            return new CoreResult(true, "OK", string.Join(",", found));
        }

        /// <summary>
        /// The setting LORMELIN_SCAN_SUBNETS (comma-separated prefixes such as "192.168.1")
        /// replaces the prefixes of the machine's up, non-loopback IPv4 interfaces.
        /// </summary>
        private static List<string> ScanPrefixes()
        {
            List<string> prefixes = new List<string>();
            string setting = Environment.GetEnvironmentVariable("LORMELIN_SCAN_SUBNETS");
            if (!string.IsNullOrWhiteSpace(setting))
            {
                foreach (string value in setting.Split(','))
                {
                    string prefix = value.Trim();
                    // Blank entries and repeats are dropped: " 10.0.0 ,,10.0.0" gives the single
                    // prefix 10.0.0.
                    if (prefix.Length > 0 && !prefixes.Contains(prefix)) prefixes.Add(prefix);
                }
                return prefixes;
            }
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (UnicastIPAddressInformation address in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (address.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(address.Address)) continue;
                    byte[] bytes = address.Address.GetAddressBytes();
                    string prefix = bytes[0] + "." + bytes[1] + "." + bytes[2];
                    if (!prefixes.Contains(prefix)) prefixes.Add(prefix);
                }
            }
            return prefixes;
        }

        private static async Task<string> Probe(string ip)
        {
            using (TcpClient client = new TcpClient())
            {
                try
                {
                    Task connect = client.ConnectAsync(ip, PrinterPort);
                    // Connected is checked too, because a connect that failed quickly also wins
                    // WhenAny; on timeout the pending connect is abandoned and the client is
                    // disposed.
                    if (await Task.WhenAny(connect, Task.Delay(ScanTimeoutMs)) == connect && client.Connected) return ip;
                }
                catch (SocketException)
                {
                }
                return null;
            }
        }

        private static CoreResult TestPrintLan(string model, string ip, string printerName)
        {
            // The IP fills the receipt's port line, so the printout shows where it was sent.
            byte[] bytes = ReceiptPayload.BuildUsbCheck(model, printerName, ip);
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    // Wait returns false on timeout, but a refused connection throws an
                    // AggregateException out of Wait into the catch below.
                    if (!client.ConnectAsync(ip, PrinterPort).Wait(PrintTimeoutMs))
                    {
                        return CoreResult.Fail("Máy in " + ip + " không trả lời ở cổng " + PrinterPort + ".");
                    }
                    client.GetStream().Write(bytes, 0, bytes.Length);
                }
                return new CoreResult(true, "OK", "Đã in kiểm tra qua " + ip + ":" + PrinterPort + ".");
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps that AggregateException to the socket error's own text.
                return CoreResult.Fail("Không in được qua " + ip + ":" + PrinterPort + ". " + ex.GetBaseException().Message);
            }
        }
    }
}
