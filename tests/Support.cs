using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelbeVo.Tests
{
    /// <summary>
    /// The Windows machine as the stand-ins keep it: the folder named by WINDOWS_STANDIN_DIR.
    /// </summary>
    internal static class Host
    {
        public static string Dir
        {
            get { return Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR"); }
        }

        /// <summary>
        /// No devices, queues, drivers, ports or jobs. Registry keys stay, as Windows keeps those of
        /// unplugged devices.
        /// </summary>
        public static void Reset()
        {
            foreach (string file in Directory.GetFiles(Dir)) File.Delete(file);
            if (Directory.Exists(Path.Combine(Dir, "spool"))) Directory.Delete(Path.Combine(Dir, "spool"), true);
        }

        public static void PlugUsb(string port, string name)
        {
            string device = @"USBPRINT\" + name.Replace(" ", "") + @"\7&1F2E3D&0&" + port;
            Add("Win32_PnPEntity", "PNPDeviceID=" + device, "Name=" + name, "PNPClass=Printer", "ConfigManagerErrorCode=0");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Enum\" + device + @"\Device Parameters"))
            {
                key.SetValue("PortName", port);
            }
        }

        public static void Add(string className, params string[] properties)
        {
            File.AppendAllText(Path.Combine(Dir, className + ".txt"), string.Join("\t", properties) + "\n");
        }

        public static string[] Lines(string className)
        {
            string path = Path.Combine(Dir, className + ".txt");
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        public static byte[] Spool(string queue)
        {
            return File.ReadAllBytes(Path.Combine(Dir, "spool", queue + ".prn"));
        }
    }

    /// <summary>
    /// MainForm as Program runs it, on a thread of its own. Dialogs that the form opens are
    /// closed by WaitDialog, so none hangs the run.
    /// </summary>
    internal sealed class Window : IDisposable
    {
        private readonly Thread thread;
        public MainForm Form;

        public Window()
        {
            ManualResetEvent shown = new ManualResetEvent(false);
            thread = new Thread(delegate()
            {
                Form = new MainForm();
                Form.Shown += delegate { shown.Set(); };
                Application.Run(Form);
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(shown.WaitOne(30000), "the window did not open");
            WaitIdle();
        }

        public T Get<T>(string field)
        {
            return (T)typeof(MainForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);
        }

        public string Status
        {
            get { return Call(() => Get<InfoBox>("statusBox").Message); }
        }

        public T Call<T>(Func<T> read)
        {
            return (T)Form.Invoke(read);
        }

        public void Do(Action action)
        {
            Form.Invoke(action);
        }

        /// <summary>
        /// Posts the control's click to the window as a mouse click does.
        /// </summary>
        public void Click(string field)
        {
            Form.BeginInvoke((MethodInvoker)(() => typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Get<Control>(field), new object[] { EventArgs.Empty })));
        }

        /// <summary>
        /// Waits until no scan or action runs.
        /// </summary>
        public void WaitIdle()
        {
            Wait(() => Call(() => !Get<bool>("busy") && !Get<bool>("usbDetecting")), "the window stayed busy");
        }

        /// <summary>
        /// Waits for a dialog over the window, closes it and gives its caption and the texts of its
        /// controls, one a line. It returns once the dialog's modal loop has ended.
        /// </summary>
        public string WaitDialog()
        {
            Form dialog = null;
            string found = null;
            Wait(delegate
            {
                Do(delegate
                {
                    foreach (Form open in Application.OpenForms)
                    {
                        if (open == Form || !open.Visible) continue;
                        StringBuilder text = new StringBuilder(open.Text);
                        foreach (Control control in open.Controls) text.Append("\n" + control.Text);
                        found = text.ToString();
                        dialog = open;
                        open.Close();
                        return;
                    }
                });
                return found != null;
            }, "no dialog opened");
            Wait(() => !dialog.Modal, "the dialog stayed open");
            return found;
        }

        public bool Closed
        {
            get { return thread.Join(10000); }
        }

        private static void Wait(Func<bool> condition, string failure)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, failure);
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            if (!thread.IsAlive) return;
            Do(delegate
            {
                for (int index = Application.OpenForms.Count - 1; index >= 0; index--)
                {
                    if (Application.OpenForms[index] != Form) Application.OpenForms[index].Close();
                }
            });
            Form.BeginInvoke((MethodInvoker)Form.Close);
            thread.Join(10000);
        }
    }
}
