/*
 * Sends bytes to a printer by two routes through P/Invoke. WriteQueue follows the spooler's order:
 * open the queue, start a RAW document, start a page, write, end the page, end the document, then
 * close. Its nested finally blocks end the document and close the handle on every exit once each
 * has been opened. WriteDevicePort opens \\.\port with CreateFile and writes through a FileStream,
 * bypassing the spooler. Win32Error reads the error left by the call just before it, so it must
 * run right after that call.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace MelbeVo
{
    /// <summary>
    /// Sends raw bytes to a Windows printer queue or straight to a device port. Every failure comes
    /// back as false with the failing step in error, and Win32=code where Windows gave one.
    /// </summary>
    internal static class RawPrinter
    {
        private const uint GenericWrite = 0x40000000;
        /// <summary>
        /// CreateFile fails instead of creating a file when no device has that name.
        /// </summary>
        private const uint OpenExisting = 3;

        /// <summary>
        /// The sequential Unicode layout matches DOC_INFO_1W; because it is a class, it is
        /// marshalled by reference, as the pointer StartDocPrinterW takes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class DocInfo1
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string DocName;
            /// <summary>
            /// Left null so the job goes to the printer rather than to a file.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)] public string OutputFile;
            /// <summary>
            /// RAW makes the spooler hand the bytes to the device untranslated, so the ESC/POS
            /// commands arrive as built.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)] public string Datatype;
        }

        /// <summary>
        /// SetLastError on each import lets Win32Error fetch the failing call's code through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr printer);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int StartDocPrinter(IntPtr printer, int level, [In] DocInfo1 docInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string fileName, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

        public static bool WriteQueue(string printerName, byte[] bytes, out string error)
        {
            error = "";
            IntPtr printer;
            try
            {
                if (!OpenPrinter(printerName, out printer, IntPtr.Zero))
                {
                    error = Win32Error("OpenPrinter " + printerName);
                    return false;
                }
            }
            catch (Exception ex)
            {
                error = "OpenPrinter " + printerName + ": " + ex.Message;
                return false;
            }

            // Reached only once OpenPrinter has succeeded, so the finally below always closes a
            // real handle.
            try
            {
                DocInfo1 doc = new DocInfo1 { DocName = "Lormelin test", Datatype = "RAW" };
                // StartDocPrinter returns the job id, or zero on failure.
                if (StartDocPrinter(printer, 1, doc) == 0)
                {
                    error = Win32Error("StartDocPrinter " + printerName);
                    return false;
                }
                try
                {
                    if (!StartPagePrinter(printer))
                    {
                        error = Win32Error("StartPagePrinter " + printerName);
                        return false;
                    }
                    int written;
                    bool ok = WritePrinter(printer, bytes, bytes.Length, out written);
                    // A short write counts as a failure too, for example "40/120 bytes";
                    // EndPagePrinter runs either way, and the result is whether error stayed
                    // empty.
                    if (!ok) error = Win32Error("WritePrinter " + printerName);
                    else if (written != bytes.Length) error = "WritePrinter " + printerName + ": " + written + "/" + bytes.Length + " bytes";
                    EndPagePrinter(printer);
                    return error.Length == 0;
                }
                finally
                {
                    // Runs on every exit once the document has started, including a
                    // StartPagePrinter failure.
                    EndDocPrinter(printer);
                }
            }
            catch (Exception ex)
            {
                error = "WritePrinter " + printerName + ": " + ex.Message;
                return false;
            }
            finally
            {
                ClosePrinter(printer);
            }
        }

        public static bool WriteDevicePort(string port, byte[] bytes, out string error)
        {
            error = "";
            // The \\.\ prefix names a device, so port USB001 opens \\.\USB001.
            string path = @"\\.\" + port;
            try
            {
                // Share mode 0 asks for exclusive access, so the open fails while another process
                // holds the device.
                using (SafeFileHandle handle = CreateFile(path, GenericWrite, 0, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero))
                {
                    if (handle.IsInvalid)
                    {
                        error = Win32Error("CreateFile " + path);
                        return false;
                    }
                    using (FileStream stream = new FileStream(handle, FileAccess.Write))
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                error = "CreateFile " + path + ": " + ex.Message;
                return false;
            }
        }

        private static string Win32Error(string step)
        {
            return step + " Win32=" + Marshal.GetLastWin32Error();
        }
    }
}
