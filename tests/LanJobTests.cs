/*
 * Exercises the LAN path of the main window against a TCP listener on loopback port 9100 that
 * plays the network printer. Each test resets Host first. It then drives the window through Window
 * and checks the bytes the listener receives, the status and dialog texts, and the port and queue
 * records Host keeps in files. The assembly runs tests one at a time, which the shared fixed port
 * requires.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace MelbeVo.Tests
{
    public class LanJobTests : IDisposable
    {
        /// <summary>
        /// Bound to the fixed port the window prints to. Starting a second listener on 9100 would
        /// throw, so tests must not overlap.
        /// </summary>
        private readonly TcpListener printer = new TcpListener(IPAddress.Loopback, 9100);

        public LanJobTests()
        {
            // Clears earlier queue and port records before the listener opens, so no other test's
            // state reaches this one.
            Host.Reset();
            printer.Start();
        }

        public void Dispose()
        {
            printer.Stop();
        }

        /// <summary>
        /// Accepts connections until one delivers data, and returns those bytes. A connection that
        /// closes without sending anything is dropped and the loop accepts again.
        /// </summary>
        private async Task<byte[]> ReceiveJob()
        {
            while (true)
            {
                using (TcpClient client = await printer.AcceptTcpClientAsync())
                using (MemoryStream job = new MemoryStream())
                {
                    // Copies until the sender closes its side, so a job counts as received only
                    // once it is complete.
                    await client.GetStream().CopyToAsync(job);
                    if (job.Length > 0) return job.ToArray();
                }
            }
        }

        [Fact]
        public void ChoosingLanFindsTheLocalPrinterOnly()
        {
            using (Window window = new Window())
            {
                window.Click("lanCard");
                window.WaitIdle();
                ComboBox ips = window.Get<ComboBox>("ipCombo");
                // The scan must list exactly the loopback address and preselect it.
                Assert.Equal(new[] { "127.0.0.1" }, window.Call(() => ips.Items.Cast<object>().Select(item => item.ToString()).ToArray()));
                Assert.Equal("127.0.0.1", window.Call(() => ips.Text));
                Assert.Equal("Đã tìm thấy 1 máy in, vui lòng chọn", window.Call(() => window.Get<Label>("ipStatusLabel").Text));
            }
        }

        [Fact]
        public async Task TestPrintSendsTheReceipt()
        {
            // The read starts before the window opens and is awaited only after it closes, with a
            // 10-second limit.
            Task<byte[]> job = ReceiveJob();
            using (Window window = new Window())
            {
                window.Click("lanCard");
                window.WaitIdle();
                window.Click("testButton");
                Assert.StartsWith("Kiểm tra cổng", window.WaitDialog());
                Assert.Equal("Đã in kiểm tra qua 127.0.0.1:9100.", window.Status);
            }
            // WhenAny returns the job task only if it finished within 10 seconds; otherwise the
            // delay wins and Assert.Same fails. The bytes 1B 40 are the ESC/POS reset command that
            // starts the receipt.
            Assert.Same(job, await Task.WhenAny(job, Task.Delay(10000)));
            Assert.Equal(new byte[] { 0x1B, 0x40 }, (await job).Take(2));

            job = ReceiveJob();
            using (Window window = new Window())
            {
                window.Click("lanCard");
                window.WaitIdle();
                // Clicks and closes the form inside one UI call, so the form is gone while the
                // test print still runs. The listener must still receive the job.
                window.Do(delegate
                {
                    window.Get<Button>("testButton").PerformClick();
                    window.Form.Close();
                });
                Assert.True(window.Closed);
            }
            Assert.Same(job, await Task.WhenAny(job, Task.Delay(10000)));

            // With nothing accepting on 9100, CoreRunner's direct print must fail with the
            // could-not-print message for that address.
            printer.Stop();
            CoreResult closed = CoreRunner.Run("TestPrint", "80", "LAN", "127.0.0.1", "", "Lormelin 80mm", false);
            Assert.False(closed.Ok);
            Assert.StartsWith("Không in được qua 127.0.0.1:9100.", closed.Message);
        }

        [Fact]
        public void InstallCreatesThePortAndQueueOnce()
        {
            using (Window window = new Window())
            {
                window.Click("lanCard");
                window.WaitIdle();
                window.Click("installButton");
                Assert.Contains("Tên máy in: Lormelin 80mm", window.WaitDialog());
                Assert.True(window.Closed);
            }
            // A second install for the same IP must succeed again. The Single calls below then
            // prove it added no second port and no second queue.
            Assert.EndsWith("Chọn máy in đích: Lormelin 80mm", FastLanInstaller.Install("80", "127.0.0.1", "").Message);
            string port = Host.Lines("Win32_TCPIPPrinterPort").Single();
            Assert.Contains("Name=IP_127.0.0.1", port);
            Assert.Contains("HostAddress=127.0.0.1", port);
            Assert.Contains("PortNumber=9100", port);
            Assert.Contains("PortName=IP_127.0.0.1", Host.Lines("Win32_Printer").Single());
        }
    }
}
