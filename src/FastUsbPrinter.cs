/*
 * Finds the USB port of a plugged-in receipt printer and prints a test page through it. Candidates
 * come from two scans, a WMI query of Plug and Play entities and a SetupAPI walk over present
 * devices, and each scan reads the port name from the device's registry parameters. Both scans
 * feed AddUsbChoice, which merges entries by port and tags them with queue data gathered once by
 * GetUsbQueues. ResolveUsbPort picks one port through an ordered chain of fallbacks, and the
 * test-print methods then write raw bytes to a matching queue, to the port itself, or to a newly
 * prepared queue. Each scan swallows its own exceptions, so a failed query only yields fewer
 * choices.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace MelbeVo
{
    /// <summary>
    /// Holds no fields beyond constants, so every public call rescans devices and queues from
    /// scratch and nothing is cached between calls.
    /// </summary>
    internal static class FastUsbPrinter
    {
        /// <summary>
        /// Flags for SetupDiGetClassDevs, combined in AddSetupApiUsbChoices to list devices
        /// currently present across all setup classes rather than a single class GUID.
        /// </summary>
        private const uint DigcfPresent = 0x00000002;
        private const uint DigcfAllClasses = 0x00000004;
        /// <summary>
        /// Property codes passed to SetupDiGetDeviceRegistryProperty; each one selects a single
        /// string property read through GetDevicePropertyString.
        /// </summary>
        private const uint SpdrpDeviceDesc = 0x00000000;
        private const uint SpdrpHardwareId = 0x00000001;
        private const uint SpdrpClass = 0x00000007;
        private const uint SpdrpMfg = 0x0000000B;
        private const uint SpdrpFriendlyName = 0x0000000C;
        /// <summary>
        /// Win32 error that SetupDiEnumDeviceInfo reports once the member index runs past the last
        /// device.
        /// </summary>
        private const int ErrorNoMoreItems = 259;

        /// <summary>
        /// One candidate port as shown to callers; Name and Driver come from the device or, when a
        /// queue already uses the port, from that queue.
        /// </summary>
        internal sealed class UsbChoice
        {
            public string Name;
            public string Driver;
            /// <summary>
            /// Trimmed, upper-cased port name in the USB-plus-digits form; AddUsbChoice rejects
            /// anything else.
            /// </summary>
            public string Port;
            public bool Preferred;
            /// <summary>
            /// This is true when any queue uses this port. LormelinInstalled additionally needs a
            /// queue named "Lormelin 58mm" or "Lormelin 80mm", optionally followed by " - N".
            /// </summary>
            public bool AnyQueueInstalled;
            public bool LormelinInstalled;
            /// <summary>
            /// Numeric part of Port, used for sorting in GetDetectedPorts and for tie-breaking in
            /// BetterUsbChoice; USB003 gives 3.
            /// </summary>
            public int PortNumber;

            public override string ToString()
            {
                // Yields, for example, USB001 - Receipt Printer, or just USB001 when Name is
                // blank.
                return Port + (string.IsNullOrWhiteSpace(Name) ? "" : " - " + Name);
            }
        }

        /// <summary>
        /// Per-port summary of installed queues, built by GetUsbQueues and keyed by port name; its
        /// name, driver and flags are copied onto the matching UsbChoice.
        /// </summary>
        private sealed class UsbQueue
        {
            public string Name;
            public string Driver;
            public bool AnyQueueInstalled;
            public bool LormelinInstalled;
        }

        /// <summary>
        /// Managed layout of SetupAPI's device-info record; cbSize must be set to the marshalled
        /// size before each enumeration call or the API rejects the struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            public int cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        /// <summary>
        /// Unicode marshalling passes strings as UTF-16, and SetLastError lets
        /// Marshal.GetLastWin32Error read the failure code after a false return.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr SetupDiGetClassDevs(
            IntPtr classGuid,
            string enumerator,
            IntPtr hwndParent,
            uint flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(
            IntPtr deviceInfoSet,
            uint memberIndex,
            ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupDiGetDeviceInstanceId(
            IntPtr deviceInfoSet,
            ref SP_DEVINFO_DATA deviceInfoData,
            StringBuilder deviceInstanceId,
            int deviceInstanceIdSize,
            out int requiredSize);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupDiGetDeviceRegistryProperty(
            IntPtr deviceInfoSet,
            ref SP_DEVINFO_DATA deviceInfoData,
            uint property,
            out uint propertyRegDataType,
            byte[] propertyBuffer,
            uint propertyBufferSize,
            out uint requiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        /// <summary>
        /// Returns every detected candidate ordered by parsed port number, so USB002 comes before
        /// USB010 even though text order would differ; entries with equal numbers have no
        /// guaranteed order because List.Sort is unstable.
        /// </summary>
        public static System.Collections.Generic.List<UsbChoice> GetDetectedPorts()
        {
            System.Collections.Generic.List<UsbChoice> choices = GetUsbChoices();
            choices.Sort(delegate(UsbChoice left, UsbChoice right)
            {
                return left.PortNumber.CompareTo(right.PortNumber);
            });
            return choices;
        }

        /// <summary>
        /// Reports port detection without throwing: the exception text from ResolveUsbPort becomes
        /// the message, and port stays empty on failure.
        /// </summary>
        public static bool TryDetectPort(string knownPort, out string message, out string port)
        {
            port = "";
            message = "";
            try
            {
                port = ResolveUsbPort(knownPort);
                message = "Đã phát hiện cổng " + port;
                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Queue-only test print: unlike TryPrintTest it never falls back to the raw port or to
        /// preparing a queue, and it fails when no matching queue exists for the detected port.
        /// </summary>
        public static CoreResult TryPrintTestViaQueue(string model, string knownPort, string customPrinterName)
        {
            try
            {
                string detected = ResolveUsbPort(knownPort);
                // Any model other than the literal 58 picks the 80mm default name, and a non-blank
                // custom name overrides both defaults.
                string baseName = CleanPrinterName(customPrinterName, model == "58" ? "Lormelin 58mm" : "Lormelin 80mm");
                string printerName = FindLormelinQueueForPort(baseName, detected);
                if (string.IsNullOrWhiteSpace(printerName))
                {
                    return CoreResult.Fail("Queue chưa sẵn sàng.");
                }

                byte[] bytes = ReceiptPayload.BuildUsbCheck(model, printerName, detected);
                string error;
                    if (!RawPrinter.WriteQueue(printerName, bytes, out error))
                    {
                        return CoreResult.Fail(error);
                    }
                return new CoreResult(true, "OK", "Đã in kiểm tra qua cổng " + detected + ".");
            }
            catch (Exception ex)
            {
                return CoreResult.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Tries three routes in order and stops at the first that prints: an existing matching
        /// queue, a raw write to the port device, then a queue newly prepared by FastUsbInstaller.
        /// port is set as soon as detection succeeds, so callers see it even when printing fails.
        /// </summary>
        public static bool TryPrintTest(string model, string knownPort, string customPrinterName, out string message, out string port)
        {
            port = "";
            message = "";
            try
            {
                string baseName = CleanPrinterName(customPrinterName, model == "58" ? "Lormelin 58mm" : "Lormelin 80mm");
                port = ResolveUsbPort(knownPort);
                string printerName = FindLormelinQueueForPort(baseName, port);
                // With no matching queue the base name still goes into the payload, and the queue
                // route below is skipped.
                if (string.IsNullOrWhiteSpace(printerName))
                {
                    printerName = baseName;
                }

                byte[] bytes = ReceiptPayload.BuildUsbCheck(model, printerName, port);
                string error = "";
                string queue = FindLormelinQueueForPort(baseName, port);
                if (!string.IsNullOrWhiteSpace(queue))
                {
                    if (RawPrinter.WriteQueue(queue, bytes, out error))
                    {
                        message = "Đã in kiểm tra qua cổng " + port + ".";
                        return true;
                    }
                }

                string directError;
                // directError is kept for the final message whichever later step fails.
                if (RawPrinter.WriteDevicePort(port, bytes, out directError))
                {
                    message = "Đã in kiểm tra qua cổng " + port + ".";
                    return true;
                }

                // Receives the raw custom name rather than baseName; the queue lookup is repeated
                // afterwards so that a queue created by this step can be found.
                CoreResult prepared = FastUsbInstaller.PrepareQueue(model, port, customPrinterName);
                if (prepared.Ok)
                {
                    queue = FindLormelinQueueForPort(baseName, port);
                    if (!string.IsNullOrWhiteSpace(queue) && RawPrinter.WriteQueue(queue, bytes, out error))
                    {
                        message = "Đã in kiểm tra qua cổng " + port + ".";
                        return true;
                    }
                }

                // error stays empty when no queue was ever found, so a default text naming the
                // port is supplied.
                if (string.IsNullOrWhiteSpace(error)) error = "Chưa có hàng đợi máy in đúng cổng " + port + ".";
                // Both error texts are searched for the marker Win32=2; when it is present, the
                // user is told the port was found but cannot take direct output and is asked to
                // install the driver and retry.
                if ((directError + " " + error).IndexOf("Win32=2", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    message = "Đã phát hiện cổng " + port + " nhưng Windows chưa cho in trực tiếp qua cổng này. Hãy bấm Cài Driver để tạo máy in cho cổng " + port + ", sau đó bấm Kiểm tra cổng lại.";
                    return false;
                }
                message = "Không in được qua cổng " + port + ". " + directError;
                return false;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Picks one port or throws an InvalidOperationException whose message is shown to the
        /// user. A known port is kept only if it still appears among the live choices; otherwise
        /// the fallback chain below decides.
        /// </summary>
        private static string ResolveUsbPort(string knownPort)
        {
            System.Collections.Generic.List<UsbChoice> choices = GetUsbChoices();
            if (choices.Count == 0)
            {
                // With nothing detected, a well-formed known port gets its own message calling it
                // a stale Windows port, so the user knows to replug the printer or restart the
                // spooler.
                if (Regex.IsMatch(knownPort ?? "", @"^USB\d+$", RegexOptions.IgnoreCase))
                {
                    string oldPort = knownPort.Trim().ToUpperInvariant();
                    throw new InvalidOperationException("Cổng " + oldPort + " là cổng cũ trong Windows, nhưng hiện chưa thấy máy in USB thật đang cắm. Vui lòng rút cắm lại USB hoặc khởi động lại Print Spooler.");
                }
                throw new InvalidOperationException("Chưa phát hiện máy in USB. Vui lòng kiểm tra dây USB và bật nguồn máy in.");
            }

            // A known port such as usb002 matches USB002 here and is returned upper-cased; a known
            // port that is absent or malformed falls through without error.
            if (Regex.IsMatch(knownPort ?? "", @"^USB\d+$", RegexOptions.IgnoreCase))
            {
                string current = knownPort.Trim().ToUpperInvariant();
                foreach (UsbChoice choice in choices)
                {
                    if (string.Equals((choice.Port ?? "").Trim(), current, StringComparison.OrdinalIgnoreCase))
                    {
                        return current;
                    }
                }
            }

            // The fallbacks run in a fixed order. A single distinct port is taken first, then a
            // port with no queue at all, then one that already has a Lormelin-named queue, then a
            // single preferred port, and finally the best overall. Moving a step changes which
            // printer gets picked when several are plugged in.
            System.Collections.Generic.List<string> uniquePorts = UniquePorts(choices, false);
            if (uniquePorts.Count == 1) return uniquePorts[0];

            // Example: with USB001 having a queue and USB002 having none, USB002 is returned here
            // before any port with a queue is considered.
            UsbChoice unused = BestUnusedPort(choices);
            if (unused != null) return unused.Port.Trim().ToUpperInvariant();

            UsbChoice installed = BestInstalledLormelinPort(choices);
            if (installed != null) return installed.Port.Trim().ToUpperInvariant();

            System.Collections.Generic.List<string> preferredPorts = UniquePorts(choices, true);
            if (preferredPorts.Count == 1) return preferredPorts[0];

            UsbChoice best = BestPort(choices);
            if (best != null) return best.Port.Trim().ToUpperInvariant();

            throw new InvalidOperationException("Có nhiều máy in USB nhưng chưa chọn được cổng phù hợp. Vui lòng rút cắm lại máy in Lormelin rồi bấm lại.");
        }

        /// <summary>
        /// Best among ports that no queue uses at all; returns null when every port already has a
        /// queue.
        /// </summary>
        private static UsbChoice BestUnusedPort(System.Collections.Generic.List<UsbChoice> choices)
        {
            UsbChoice best = null;
            foreach (UsbChoice choice in choices)
            {
                if (!choice.LormelinInstalled && !choice.AnyQueueInstalled) best = BetterUsbChoice(best, choice);
            }
            return best;
        }

        /// <summary>
        /// Best among ports flagged as having a Lormelin-named queue; returns null when there is
        /// none.
        /// </summary>
        private static UsbChoice BestInstalledLormelinPort(System.Collections.Generic.List<UsbChoice> choices)
        {
            UsbChoice best = null;
            foreach (UsbChoice choice in choices)
            {
                if (choice.LormelinInstalled) best = BetterUsbChoice(best, choice);
            }
            return best;
        }

        /// <summary>
        /// Best over all choices; returns null only if the list is empty or every Port is blank.
        /// </summary>
        private static UsbChoice BestPort(System.Collections.Generic.List<UsbChoice> choices)
        {
            UsbChoice best = null;
            foreach (UsbChoice choice in choices)
            {
                best = BetterUsbChoice(best, choice);
            }
            return best;
        }

        /// <summary>
        /// Pairwise tie-breaker folded over a list. A preferred choice beats a non-preferred one,
        /// then the higher port number wins, then the port name that sorts later ignoring case.
        /// Example: a preferred USB001 against a non-preferred USB004 keeps USB001, while if both
        /// are preferred USB004 wins. A null or blank-port candidate never replaces current.
        /// </summary>
        private static UsbChoice BetterUsbChoice(UsbChoice current, UsbChoice candidate)
        {
            if (candidate == null || string.IsNullOrWhiteSpace(candidate.Port)) return current;
            if (current == null) return candidate;
            if (candidate.Preferred != current.Preferred) return candidate.Preferred ? candidate : current;
            if (candidate.PortNumber != current.PortNumber) return candidate.PortNumber > current.PortNumber ? candidate : current;
            if (string.Compare(candidate.Port, current.Port, StringComparison.OrdinalIgnoreCase) > 0) return candidate;
            return current;
        }

        /// <summary>
        /// Distinct normalized port names in list order, optionally limited to preferred choices;
        /// ResolveUsbPort uses the count to spot the single-port cases.
        /// </summary>
        private static System.Collections.Generic.List<string> UniquePorts(System.Collections.Generic.List<UsbChoice> choices, bool preferredOnly)
        {
            System.Collections.Generic.List<string> ports = new System.Collections.Generic.List<string>();
            foreach (UsbChoice choice in choices)
            {
                if (preferredOnly && !choice.Preferred) continue;
                if (string.IsNullOrWhiteSpace(choice.Port)) continue;
                string port = choice.Port.Trim().ToUpperInvariant();
                if (!ports.Contains(port)) ports.Add(port);
            }
            return ports;
        }

        /// <summary>
        /// Builds the candidate list from both scans, which share one queue map. WMI results are
        /// added first, so the SetupAPI pass adds ports WMI missed or upgrades an existing entry to
        /// preferred.
        /// </summary>
        private static System.Collections.Generic.List<UsbChoice> GetUsbChoices()
        {
            System.Collections.Generic.Dictionary<string, UsbQueue> queues = GetUsbQueues();
            System.Collections.Generic.List<UsbChoice> choices = new System.Collections.Generic.List<UsbChoice>();
            try
            {
                // The Windows 8 family query omits PNPClass, so that branch filters on instance ID
                // prefix and port name only, while other versions also accept USB devices whose
                // class is Printer.
                string query = IsWindows8Family()
                    ? "SELECT Name,Description,Manufacturer,PNPDeviceID FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0 AND (PNPDeviceID LIKE 'USBPRINT%' OR PNPDeviceID LIKE 'USB%')"
                    : "SELECT Name,Description,Manufacturer,PNPDeviceID,PNPClass FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0 AND (PNPDeviceID LIKE 'USBPRINT%' OR PNPDeviceID LIKE 'USB%')";
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementObject device in searcher.Get())
                    {
                        string instanceId = Convert.ToString(device["PNPDeviceID"]);
                        if (string.IsNullOrEmpty(instanceId)) continue;
                        string portName = ReadUsbPortName(instanceId);
                        if (IsWindows8Family())
                        {
                            // Keeps USBPRINT devices, and keeps plain USB devices only when their
                            // registry port name is a USB port; everything else is skipped.
                            if (!instanceId.StartsWith("USBPRINT", StringComparison.OrdinalIgnoreCase) &&
                                (!instanceId.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase) || !IsUsbPortName(portName)))
                            {
                                continue;
                            }
                        }
                        else
                        {
                            string deviceClass = Convert.ToString(device["PNPClass"]);
                            bool printerClass = instanceId.StartsWith("USBPRINT\\", StringComparison.OrdinalIgnoreCase) ||
                                (string.Equals(deviceClass, "Printer", StringComparison.OrdinalIgnoreCase) && instanceId.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase)) ||
                                (instanceId.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase) && IsUsbPortName(portName));
                            if (!printerClass) continue;
                        }
                        // A matching device with no port name in its registry is skipped, since
                        // choices are keyed by port.
                        if (string.IsNullOrWhiteSpace(portName)) continue;
                        portName = portName.Trim().ToUpperInvariant();
                        // The display name falls back through Name, Description and Manufacturer
                        // to the instance ID itself.
                        string name = FirstNonEmpty(
                            Convert.ToString(device["Name"]),
                            Convert.ToString(device["Description"]),
                            Convert.ToString(device["Manufacturer"]),
                            instanceId);
                        AddUsbChoice(choices, queues, instanceId, name, portName);
                    }
                }
            }
            catch
            {
            }

            // Runs even when the WMI query threw, so SetupAPI can still supply candidates.
            AddSetupApiUsbChoices(choices, queues);
            return choices;
        }

        /// <summary>
        /// Adds or merges one device by port. An installed queue's name and driver override the
        /// device's own, and the preferred test checks the name, driver and instance ID. If the
        /// port is already listed, the entry is replaced only when the newcomer is preferred and
        /// the existing entry is not; otherwise the first entry for a port wins.
        /// </summary>
        private static void AddUsbChoice(System.Collections.Generic.List<UsbChoice> choices, System.Collections.Generic.Dictionary<string, UsbQueue> queues, string instanceId, string name, string portName)
        {
            // Rejects blank names and anything outside the USB-digits form, which also covers the
            // empty string that ReadUsbPortName returns on failure.
            if (!IsUsbPortName(portName)) return;
            string port = portName.Trim().ToUpperInvariant();
            // Placeholder driver text shown when no queue uses the port.
            string driver = "Chưa cài driver";
            UsbQueue queue;
            if (queues.TryGetValue(port, out queue))
            {
                if (!string.IsNullOrWhiteSpace(queue.Name)) name = queue.Name;
                if (!string.IsNullOrWhiteSpace(queue.Driver)) driver = queue.Driver;
            }
            bool preferred = IsPreferred(name) || IsPreferred(driver) || IsPreferred(instanceId);

            foreach (UsbChoice existing in choices)
            {
                if (string.Equals((existing.Port ?? "").Trim(), port, StringComparison.OrdinalIgnoreCase))
                {
                    if (preferred && !existing.Preferred)
                    {
                        existing.Name = name;
                        existing.Driver = driver;
                        existing.Preferred = true;
                        // queue is null when TryGetValue missed, so both flags reflect whether the
                        // port has any queue at all.
                        existing.AnyQueueInstalled = queue != null;
                        existing.LormelinInstalled = queue != null && queue.LormelinInstalled;
                    }
                    return;
                }
            }
            // PortNumber is computed once here from the normalized port.
            choices.Add(new UsbChoice {
                Name = name,
                Driver = driver,
                Port = port,
                Preferred = preferred,
                AnyQueueInstalled = queue != null,
                LormelinInstalled = queue != null && queue.LormelinInstalled,
                PortNumber = UsbPortNumber(port)
            });
        }

        /// <summary>
        /// Second scan over every present device through SetupAPI. It uses the same printer test as
        /// the WMI path, plus a check for USBPRINT in the hardware ID. Once a valid handle is
        /// obtained, the device-info list is released in finally even when the loop throws.
        /// </summary>
        private static void AddSetupApiUsbChoices(System.Collections.Generic.List<UsbChoice> choices, System.Collections.Generic.Dictionary<string, UsbQueue> queues)
        {
            IntPtr devs = SetupDiGetClassDevs(IntPtr.Zero, null, IntPtr.Zero, DigcfPresent | DigcfAllClasses);
            // A zero handle and a -1 handle are both treated as failure, and the scan is skipped
            // without error.
            if (devs == IntPtr.Zero || devs == new IntPtr(-1))
            {
                return;
            }

            try
            {
                uint index = 0;
                while (true)
                {
                    // A fresh struct is built for each index with cbSize set; the enumerator fills
                    // in ClassGuid and DevInst.
                    SP_DEVINFO_DATA data = new SP_DEVINFO_DATA();
                    data.cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
                    // Enumeration ends at the first false return, whether the error reports no
                    // more items or something else.
                    if (!SetupDiEnumDeviceInfo(devs, index, ref data))
                    {
                        int error = Marshal.GetLastWin32Error();
                        if (error == ErrorNoMoreItems) break;
                        break;
                    }

                    string instanceId = GetDeviceInstanceId(devs, ref data);
                    if (!string.IsNullOrWhiteSpace(instanceId))
                    {
                        string portName = ReadUsbPortName(instanceId);
                        string deviceClass = GetDevicePropertyString(devs, ref data, SpdrpClass);
                        // The hardware ID is a multi-string that GetDevicePropertyString decodes
                        // as one string, so the USBPRINT test is a substring search across all of
                        // its entries.
                        string hardwareId = GetDevicePropertyString(devs, ref data, SpdrpHardwareId);
                        bool printerClass = instanceId.StartsWith("USBPRINT\\", StringComparison.OrdinalIgnoreCase) ||
                            hardwareId.IndexOf("USBPRINT", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            (string.Equals(deviceClass, "Printer", StringComparison.OrdinalIgnoreCase) && instanceId.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase)) ||
                            (instanceId.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase) && IsUsbPortName(portName));
                        if (printerClass)
                        {
                            string name = FirstNonEmpty(
                                GetDevicePropertyString(devs, ref data, SpdrpFriendlyName),
                                GetDevicePropertyString(devs, ref data, SpdrpDeviceDesc),
                                GetDevicePropertyString(devs, ref data, SpdrpMfg),
                                instanceId);

                            AddUsbChoice(choices, queues, instanceId, name, portName);
                        }
                    }

                    index++;
                }
            }
            catch
            {
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(devs);
            }
        }

        /// <summary>
        /// True only for OS version 6.2 and 6.3, which selects the WMI query without PNPClass.
        /// </summary>
        private static bool IsWindows8Family()
        {
            Version version = Environment.OSVersion.Version;
            return version.Major == 6 && version.Minor >= 2 && version.Minor <= 3;
        }

        /// <summary>
        /// Maps each port name to a summary of the print queues using it, taken from one WMI query
        /// of installed printers. A failed query yields an empty or partial map, and AddUsbChoice
        /// then treats the affected ports as having no queue.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, UsbQueue> GetUsbQueues()
        {
            System.Collections.Generic.Dictionary<string, UsbQueue> queues = new System.Collections.Generic.Dictionary<string, UsbQueue>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // LIKE 'USB%' is broader than the USB-digits form; keys are not re-validated here,
                // but AddUsbChoice looks them up only by valid port names.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name,DriverName,PortName FROM Win32_Printer WHERE PortName LIKE 'USB%'"))
                {
                    foreach (ManagementObject printer in searcher.Get())
                    {
                        string portName = Convert.ToString(printer["PortName"]);
                        if (string.IsNullOrWhiteSpace(portName)) continue;
                        string port = portName.Trim().ToUpperInvariant();
                        string queueName = Convert.ToString(printer["Name"]);
                        string driverName = Convert.ToString(printer["DriverName"]);
                        // This matches names like "Lormelin 80mm" or "Lormelin 58mm - 2", exactly
                        // and nothing longer.
                        bool lormelin = Regex.IsMatch(queueName ?? "", @"^Lormelin (80|58)mm( - \d+)?$", RegexOptions.IgnoreCase);

                        UsbQueue queue;
                        if (!queues.TryGetValue(port, out queue))
                        {
                            queue = new UsbQueue();
                            queues[port] = queue;
                        }
                        queue.AnyQueueInstalled = true;
                        // When several queues share a port, a Lormelin-named queue supplies the
                        // name and driver. Otherwise the first queue seen does. The dictionary
                        // ignores case, so "usb001" and "USB001" share one entry.
                        if (lormelin || string.IsNullOrWhiteSpace(queue.Name))
                        {
                            queue.Name = queueName;
                            queue.Driver = driverName;
                        }
                        if (lormelin) queue.LormelinInstalled = true;
                    }
                }
            }
            catch
            {
            }
            return queues;
        }

        /// <summary>
        /// Reads PortName from the device's Device Parameters key under the Enum registry tree; a
        /// missing key, a missing value or any exception gives an empty string.
        /// </summary>
        private static string ReadUsbPortName(string instanceId)
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\" + instanceId + "\\Device Parameters"))
                {
                    if (key == null) return "";
                    object value = key.GetValue("PortName");
                    return value == null ? "" : Convert.ToString(value);
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Accepts USB followed by one or more digits and nothing else, ignoring case; null counts
        /// as no match.
        /// </summary>
        private static bool IsUsbPortName(string portName)
        {
            return Regex.IsMatch(portName ?? "", @"^USB\d+$", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Reads the device instance ID into a 512-character buffer; a failed call, including one
        /// where the ID would not fit, returns an empty string.
        /// </summary>
        private static string GetDeviceInstanceId(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA data)
        {
            StringBuilder sb = new StringBuilder(512);
            int required;
            if (!SetupDiGetDeviceInstanceId(deviceInfoSet, ref data, sb, sb.Capacity, out required))
            {
                return "";
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads one registry property as UTF-16 text from a 2048-byte buffer; any failure,
        /// including a property larger than the buffer, returns empty.
        /// </summary>
        private static string GetDevicePropertyString(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA data, uint property)
        {
            byte[] buffer = new byte[2048];
            uint requiredSize;
            uint regType;
            if (!SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref data, property, out regType, buffer, (uint)buffer.Length, out requiredSize))
            {
                return "";
            }

            // Decodes only the bytes the API reports as used, falling back to the whole buffer if
            // the size is zero or too large. Example: a 30-byte result gives 15 UTF-16 characters
            // including the terminator, which TrimEnd then drops before the spaces are trimmed.
            int length = requiredSize > 0 && requiredSize <= buffer.Length ? (int)requiredSize : buffer.Length;
            string value = Encoding.Unicode.GetString(buffer, 0, length);
            return value.TrimEnd('\0').Trim();
        }

        /// <summary>
        /// Case-insensitive keyword test for receipt-style printers; a keyword found anywhere in
        /// the text counts, not just a whole word.
        /// </summary>
        private static bool IsPreferred(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            return Regex.IsMatch(value, @"(?i)Lormelin|Receipt|Bill|Thermal|XP-80|XP-58|QP-80|QP-58|POS");
        }

        /// <summary>
        /// Parses the digits of a USB port name; USB010 gives 10, while a non-matching name or a
        /// number too large for int gives 0.
        /// </summary>
        private static int UsbPortNumber(string port)
        {
            Match match = Regex.Match(port ?? "", @"^USB(\d+)$", RegexOptions.IgnoreCase);
            if (!match.Success) return 0;
            int number;
            return int.TryParse(match.Groups[1].Value, out number) ? number : 0;
        }

        /// <summary>
        /// Looks at the first installed queue with exactly this name and reports whether its port
        /// equals port, ignoring case and surrounding spaces; no such queue, or any query error,
        /// gives false.
        /// </summary>
        private static bool QueueMatchesPort(string printerName, string port)
        {
            try
            {
                // Backslashes and single quotes are escaped so the name can sit inside the quoted
                // WQL string literal.
                string escaped = printerName.Replace("\\", "\\\\").Replace("'", "\\'");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT PortName FROM Win32_Printer WHERE Name='" + escaped + "'"))
                {
                    foreach (ManagementObject printer in searcher.Get())
                    {
                        string current = Convert.ToString(printer["PortName"]);
                        return string.Equals((current ?? "").Trim(), (port ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Finds the queue on a port to print through. A queue named exactly baseName, or baseName
        /// followed by a dash and a number, wins at once; otherwise the first queue whose name or
        /// driver passes IsPreferred is returned. Returns empty when neither exists or the query
        /// fails, and callers treat that as no queue.
        /// </summary>
        internal static string FindLormelinQueueForPort(string baseName, string port)
        {
            try
            {
                string targetPort = (port ?? "").Trim();
                string escaped = targetPort.Replace("\\", "\\\\").Replace("'", "\\'");
                string fallback = "";
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name,DriverName,PortName FROM Win32_Printer WHERE PortName='" + escaped + "'"))
                {
                    foreach (ManagementObject printer in searcher.Get())
                    {
                        string name = Convert.ToString(printer["Name"]);
                        string driver = Convert.ToString(printer["DriverName"]);
                        string current = Convert.ToString(printer["PortName"]);
                        // Re-checks the port after trimming, since the WQL filter compares the
                        // stored value as it is.
                        if (!string.Equals((current ?? "").Trim(), targetPort, StringComparison.OrdinalIgnoreCase)) continue;
                        // baseName is escaped so characters such as a dot in a custom name match
                        // literally; with baseName Lormelin 80mm, both Lormelin 80mm and Lormelin
                        // 80mm - 2 match, but Lormelin 80mm copy does not.
                        if (string.Equals(name, baseName, StringComparison.OrdinalIgnoreCase) ||
                            Regex.IsMatch(name ?? "", "^" + Regex.Escape(baseName) + @" - \d+$", RegexOptions.IgnoreCase))
                        {
                            return name;
                        }
                        // Only the first preferred queue is remembered, so later preferred queues
                        // on the same port cannot displace it.
                        if (string.IsNullOrWhiteSpace(fallback) && (IsPreferred(name) || IsPreferred(driver)))
                        {
                            fallback = name;
                        }
                    }
                }
                if (!string.IsNullOrWhiteSpace(fallback)) return fallback;
            }
            catch
            {
            }
            return "";
        }

        /// <summary>
        /// Trims the custom name and substitutes fallback when nothing remains, so null, empty and
        /// spaces-only input all yield fallback.
        /// </summary>
        internal static string CleanPrinterName(string value, string fallback)
        {
            value = (value ?? "").Trim();
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, unchanged and untrimmed, or
        /// an empty string when there is none.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return "";
        }
    }
}
