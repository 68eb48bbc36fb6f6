/*
 * Checks the main window's start-up, paper-size cards, input validation, cancel button and log
 * collection. Each test starts from a Host reset with one USB printer plugged on USB001. Tests
 * click controls through Window, read private fields and the status box on the UI thread, and then
 * verify side effects in Host's record files, the app log and the desktop.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace MelbeVo.Tests
{
    public class MainFormTests
    {
        public MainFormTests()
        {
            Host.Reset();
            Host.PlugUsb("USB001", "Lormelin POS-80");
        }

        [Fact]
        public void WindowOpensAndLogsStart()
        {
            // The log file keeps lines from earlier runs, so its length before the window opens
            // marks where this run's lines begin.
            string log = Path.Combine(RuntimeFiles.WorkDir, "logs", "lormelin-app.log");
            long before = File.Exists(log) ? new FileInfo(log).Length : 0;
            using (Window window = new Window())
            {
                Assert.Equal("Driver_Lormelin v1.1", window.Call(() => window.Form.Text));
                Assert.NotNull(window.Get<Image>("logo"));
            }
            string added = File.ReadAllText(log).Substring((int)before);
            Assert.Contains("] START Build=usb-port-selector-20261003 Exe=", added);
        }

        [Fact]
        public void PaperSizeChangesTheDefaultNameOnly()
        {
            using (Window window = new Window())
            {
                TextBox name = window.Get<TextBox>("printerNameText");
                window.Click("model58Card");
                Assert.Equal("Lormelin 58mm", window.Call(() => name.Text));
                // Choosing a card must select it and clear the other, so exactly one size is
                // active.
                Assert.True(window.Call(() => window.Get<SelectCard>("model58Card").Selected && !window.Get<SelectCard>("model80Card").Selected));
                // A name the user typed must survive switching the size back; only the default
                // name follows the paper size.
                window.Do(() => name.Text = "Quầy 1");
                window.Click("model80Card");
                Assert.Equal("Quầy 1", window.Call(() => name.Text));
            }
        }

        [Fact]
        public void InputChecksStopTestAndInstall()
        {
            using (Window window = new Window())
            {
                // A slash is among the characters a Windows queue name cannot hold. Both buttons
                // must refuse it with the same status listing the forbidden characters.
                window.Do(() => window.Get<TextBox>("printerNameText").Text = "Quầy/1");
                foreach (string button in new[] { "testButton", "installButton" })
                {
                    window.Click(button);
                    Assert.StartsWith("Lỗi", window.WaitDialog());
                    Assert.Equal("Tên máy in không được chứa các ký tự: \\ / : * ? \" < > |", window.Status);
                }
                // A name of 81 characters must trigger the too-long message on install.
                window.Do(() => window.Get<TextBox>("printerNameText").Text = new string('a', 81));
                window.Click("installButton");
                window.WaitDialog();
                Assert.StartsWith("Tên máy in quá dài.", window.Status);

                // With the name cleared and LAN chosen, there is no listener here, so no IP is
                // found. Both buttons must then ask for a LAN IP rather than complain about the
                // name.
                window.Do(() => window.Get<TextBox>("printerNameText").Text = "");
                window.Click("lanCard");
                window.WaitIdle();
                foreach (string button in new[] { "testButton", "installButton" })
                {
                    window.Click(button);
                    window.WaitDialog();
                    Assert.Equal("Vui lòng nhập IP máy in LAN/Wi-Fi.", window.Status);
                }
            }

            // Reset unplugs the USB001 printer, so the port list opens empty and both buttons ask
            // for a port or a rescan.
            Host.Reset();
            using (Window window = new Window())
            {
                Assert.Equal(0, window.Call(() => window.Get<ComboBox>("usbPortCombo").Items.Count));
                foreach (string button in new[] { "testButton", "installButton" })
                {
                    window.Click(button);
                    window.WaitDialog();
                    Assert.Equal("Vui lòng chọn cổng USB của máy in cần cài hoặc bấm Quét lại.", window.Status);
                }
            }
            // None of the refused actions may have created a queue or a port.
            Assert.Empty(Host.Lines("Win32_Printer"));
            Assert.Empty(Host.Lines("Win32_TCPIPPrinterPort"));
        }

        [Fact]
        public void CancelClosesTheWindow()
        {
            using (Window window = new Window())
            {
                window.Click("cancelButton");
                Assert.True(window.Closed);
            }
        }

        [Fact]
        public void CollectLogsGathersLogsAndSnapshot()
        {
            // Seeds a queue and a TCP port record that the snapshot must list next to the plugged
            // USB device.
            Host.Add("Win32_Printer", "Name=Lormelin 80mm", "DriverName=Generic / Text Only", "PortName=USB001");
            Host.Add("Win32_TCPIPPrinterPort", "Name=IP_127.0.0.1", "HostAddress=127.0.0.1", "PortNumber=9100");
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            using (Window window = new Window())
            {
                window.Click("logButton");
                Assert.StartsWith("Lấy log", window.WaitDialog());
            }
            // Picks the last log folder on the desktop by name, which the assertions treat as the
            // one this click created.
            string folder = Directory.GetDirectories(desktop, "Lormelin_Log_*").OrderBy(path => path).Last();
            Assert.Contains("START Build=", File.ReadAllText(Path.Combine(folder, "app-logs", "lormelin-app.log")));
            string snapshot = File.ReadAllText(Path.Combine(folder, "printer-snapshot.txt"));
            Assert.Contains("Lormelin 80mm | Driver=Generic / Text Only | Port=USB001 | Status= | Offline=", snapshot);
            // Device fields without a recorded value appear empty. The id is the one PlugUsb
            // builds, with spaces removed from the name.
            Assert.Contains("Lormelin POS-80 | Desc= | Mfg= | Code=0 | Port=USB001 | Id=USBPRINT\\LormelinPOS-80\\", snapshot);
            Assert.Contains("IP_127.0.0.1 | Host=127.0.0.1 | Port=9100", snapshot);
            // The last folder written to explorer.log is the one opened for the user, and it must
            // be the folder just created.
            Assert.Equal(folder, File.ReadAllLines(Path.Combine(Host.Dir, "explorer.log")).Last());
        }
    }
}
