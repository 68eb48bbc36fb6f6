/*
 * Covers USB discovery, test printing, installing and CoreRunner actions against printer records
 * Host keeps as files. PlugUsb writes a device record and its port value in the registry. The code
 * under test reads these back and writes queues, drivers and spooled jobs into Host's folder. Each
 * test resets Host first, but registry port values from earlier plugs remain.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MelbeVo.Tests
{
    public class UsbJobTests
    {
        public UsbJobTests()
        {
            Host.Reset();
        }

        [Fact]
        public void RescanAndChoosingUsbListThePluggedPrinters()
        {
            using (Window window = new Window())
            {
                ComboBox ports = window.Get<ComboBox>("usbPortCombo");
                // Plugged after the window opened, so only the rescan can list it.
                Host.PlugUsb("USB001", "Lormelin POS-80");
                window.Click("usbRefreshButton");
                window.WaitIdle();
                Assert.Equal(new[] { "USB001 - Lormelin POS-80" }, window.Call(() => ports.Items.Cast<object>().Select(item => item.ToString()).ToArray()));
                // The rescan must also remember the listed port in cachedUsbPort.
                Assert.Equal("USB001", window.Get<string>("cachedUsbPort"));

                window.Click("lanCard");
                window.WaitIdle();
                // Devices vanish while LAN is chosen. Returning to USB must scan again rather than
                // reuse the old list, leaving it empty with the no-printer hint.
                Host.Reset();
                window.Click("usbCard");
                window.WaitIdle();
                Assert.Equal(0, window.Call(() => ports.Items.Count));
                Assert.Equal("Chưa thấy máy in USB. Kiểm tra dây, bật máy rồi Quét lại.", window.Call(() => window.Get<Label>("ipStatusLabel").Text));
            }
        }

        [Fact]
        public void ScanAndDetectionPreferTheReceiptPrinter()
        {
            Host.PlugUsb("USB003", "Office Laser");
            Host.PlugUsb("USB002", "Thermal 80");
            // Ports come back ordered USB002 then USB003, although they were plugged the other way
            // round.
            Assert.Equal(new[] { "USB002", "USB003" }, FastUsbPrinter.GetDetectedPorts().Select(choice => choice.Port).ToArray());
            string message, port;
            // With no port given, detection must choose the thermal device on USB002 over the
            // office one on USB003.
            Assert.True(FastUsbPrinter.TryDetectPort("", out message, out port));
            Assert.Equal("USB002", port);
        }

        [Fact]
        public void TestPrintCreatesTheQueueAndPrintsTheReceipt()
        {
            Host.PlugUsb("USB001", "Lormelin POS-80");
            using (Window window = new Window())
            {
                window.Click("testButton");
                Assert.StartsWith("Kiểm tra cổng", window.WaitDialog());
                Assert.Equal("Đã in kiểm tra qua cổng USB001.", window.Status);

                // Removing the device records leaves USB001 with no present device. The second
                // test print must refuse it as an old Windows port.
                File.Delete(Path.Combine(Host.Dir, "Win32_PnPEntity.txt"));
                window.Click("testButton");
                Assert.StartsWith("Lỗi", window.WaitDialog());
                Assert.StartsWith("Cổng USB001 là cổng cũ trong Windows", window.Status);
            }
            // Only the successful print created a queue; Single shows the refused one added none.
            Assert.Contains("Name=Lormelin 80mm", Host.Lines("Win32_Printer").Single());
            Assert.Contains("PortName=USB001", Host.Lines("Win32_Printer").Single());
            byte[] receipt = Host.Spool("Lormelin 80mm");
            Assert.Equal(new byte[] { 0x1B, 0x40 }, receipt.Take(2));
            // The receipt body names the port as plain ASCII text.
            Assert.Contains("Cong: USB001", System.Text.Encoding.ASCII.GetString(receipt));
        }

        [Fact]
        public void InstallShowsTheQueueAndReusesIt()
        {
            Host.PlugUsb("USB001", "Lormelin POS-80");
            using (Window window = new Window())
            {
                window.Click("model58Card");
                window.Do(() => window.Get<TextBox>("printerNameText").Text = "Quầy 1");
                window.Click("installButton");
                Assert.Contains("Tên máy in: Quầy 1", window.WaitDialog());
                Assert.True(window.Closed);
            }
            // Installing the same name on the same port again must succeed and reuse the existing
            // records: one driver and one queue.
            CoreResult again = FastUsbInstaller.Install("58", "USB001", "Quầy 1");
            Assert.True(again.Ok);
            Assert.EndsWith("Chọn máy in đích: Quầy 1", again.Message);
            Assert.Contains("Name=Generic / Text Only", Host.Lines("Win32_PrinterDriver").Single());
            Assert.Contains("Name=Quầy 1", Host.Lines("Win32_Printer").Single());
        }

        [Fact]
        public void NameTakenOnAnotherPortGetsANumber()
        {
            // A queue with the default name already sits on USB002. Installing on USB001 must
            // therefore add the suffix " - 2" instead of taking it over.
            Host.Add("Win32_Printer", "Name=Lormelin 80mm", "PortName=USB002");
            CoreResult result = FastUsbInstaller.Install("80", "USB001", "");
            Assert.EndsWith("Chọn máy in đích: Lormelin 80mm - 2", result.Message);
            Assert.Contains("PortName=USB001", Host.Lines("Win32_Printer").Single(line => line.Contains("Name=Lormelin 80mm - 2")));
        }

        [Fact]
        public void CoreRunnerUsbActions()
        {
            // No device is plugged and no port is given, so the print must fail with the
            // not-detected message.
            CoreResult none = CoreRunner.Run("TestPrint", "80", "USB", "", "", "", true);
            Assert.False(none.Ok);
            Assert.StartsWith("Chưa phát hiện máy in USB.", none.Message);

            // An explicit port installs a queue even with no device plugged on it.
            Assert.True(CoreRunner.Run("Install", "80", "USB", "", "USB004", "", true).Ok);
            Assert.Contains("PortName=USB004", Host.Lines("Win32_Printer").Single());

            Host.PlugUsb("USB004", "Lormelin POS-80");
            // Although paper 58 is asked for, the job is spooled to the 80 mm queue already on
            // USB004.
            CoreResult printed = CoreRunner.Run("TestPrint", "58", "USB", "", "", "", true);
            Assert.Equal("Đã in kiểm tra qua cổng USB004.", printed.Message);
            Assert.Equal(new byte[] { 0x1B, 0x40 }, Host.Spool("Lormelin 80mm").Take(2));

            // Repair must report failure.
            Assert.False(CoreRunner.Run("Repair", "80", "USB", "", "USB004", "", true).Ok);
        }
    }
}
