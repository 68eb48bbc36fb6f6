/*
 * Runs a fixed-size setup window where the user picks a paper width, a USB or LAN/Wi-Fi connection
 * and a printer name, then prints a test page, installs the printer, or gathers logs. Choices made
 * on the cards and combos are kept in a few fields. Before any work starts, the handler copies
 * those fields into locals and runs the job on a thread-pool worker. The result comes back to the
 * UI thread through BeginInvoke. The busy flag, set through SetBusy, blocks a second action while
 * one is running. UpdateUsbSelectionUi recomputes which buttons are enabled after each change of
 * state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MelbeVo {
    internal sealed class MainForm : Form {
        /// <summary>
        /// Shown in the window title. BuildMarker below is written to the start log line and to the
        /// diagnostic snapshot.
        /// </summary>
        const string VersionText = "v1.1";
        const string BuildMarker = "usb-port-selector-20261003";
        static readonly Color Primary = Color.FromArgb(0, 76, 135);
        static readonly Color TextDark = Color.FromArgb(15, 32, 61);
        static readonly Color TextMuted = Color.FromArgb(86, 102, 125);
        static readonly Color PageBack = Color.FromArgb(247, 249, 252);

        /// <summary>
        /// The two paper-width cards act as a radio pair. SelectModel sets exactly one of them to
        /// Selected.
        /// </summary>
        readonly SelectCard model80Card;
        readonly SelectCard model58Card;
        /// <summary>
        /// The connection cards also act as a radio pair, driven by SelectConnection.
        /// </summary>
        readonly SelectCard usbCard;
        readonly SelectCard lanCard;
        readonly Label printerNameLabel;
        readonly TextBox printerNameText;
        /// <summary>
        /// Editable, so the user can type an address that the LAN scan did not find. The LAN paths
        /// read ipCombo.Text, not SelectedItem.
        /// </summary>
        readonly ComboBox ipCombo;
        readonly Label ipLabel;
        /// <summary>
        /// Holds UsbChoice objects, not strings. The chosen item's Port is mirrored into
        /// cachedUsbPort.
        /// </summary>
        readonly ComboBox usbPortCombo;
        readonly Label usbPortLabel;
        readonly ModernButton usbRefreshButton;
        /// <summary>
        /// Shared by both modes. UpdateConnectionUi moves and resizes it: beside the IP box for
        /// LAN, under the USB combo for USB.
        /// </summary>
        readonly Label ipStatusLabel;
        readonly InfoBox statusBox;
        readonly ModernButton testButton;
        readonly ModernButton installButton;
        readonly ModernButton logButton;
        readonly ModernButton cancelButton;
        readonly Image logo;

        /// <summary>
        /// Either "80" or "58". It must agree with the initially selected card, which is
        /// model80Card.
        /// </summary>
        string model = "80";
        /// <summary>
        /// Either "USB" or "LAN". It starts as "USB" to match usbCard.Selected in the constructor.
        /// </summary>
        string connection = "USB";
        /// <summary>
        /// The port of the selected USB choice, or "" when none is chosen. Workers read a copy of
        /// it. Install and test results may overwrite it with the port they detected.
        /// </summary>
        string cachedUsbPort = "";
        /// <summary>
        /// The default name last put in the name box. SelectModel compares against it so it can
        /// tell an untouched default from a name the user typed.
        /// </summary>
        string lastDefaultPrinterName = "Lormelin 80mm";
        /// <summary>
        /// True from the start of a USB scan until its result is applied on the UI thread. While
        /// true, the USB combo, the refresh button, Install and Test are disabled.
        /// </summary>
        bool usbDetecting;
        /// <summary>
        /// Set while ApplyUsbChoices rebuilds the combo. It makes the SelectedIndexChanged handler
        /// ignore the changes that the rebuild itself causes.
        /// </summary>
        bool updatingUsbChoices;
        /// <summary>
        /// Set by SetBusy around every background job. The entry points check it and return early,
        /// so only one job runs at a time.
        /// </summary>
        bool busy;

        public MainForm() {
            Text = "Driver_Lormelin " + VersionText;
            // MinimumSize and MaximumSize are both set to the size that results here, so the
            // window cannot be resized. The absolute control positions below depend on that.
            ClientSize = new Size(640, 486);
            MinimumSize = Size;
            MaximumSize = Size;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9F, FontStyle.Regular);
            BackColor = PageBack;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // Logged before any control exists. AppendAppLog ignores its own failures, so a log
            // folder that cannot be written does not stop startup.
            AppendAppLog("START Build=" + BuildMarker + " Exe=" + Application.ExecutablePath);
            // The form owns this image. It is shared with the PictureBox and with SuccessForm, and
            // Dispose releases it.
            logo = RuntimeFiles.LoadImage("lormelin-logo.png");

            Label title = new Label();
            title.Text = "Driver máy in hóa đơn Lormelin";
            title.Font = new Font("Segoe UI", 13F, FontStyle.Bold);
            title.ForeColor = TextDark;
            title.Location = new Point(32, 24);
            title.Size = new Size(360, 26);
            title.BackColor = PageBack;
            Controls.Add(title);

            Label subtitle = new Label();
            subtitle.Text = "Chọn kết nối, khổ giấy và cài driver.";
            subtitle.Font = new Font("Segoe UI", 9F, FontStyle.Regular);
            subtitle.ForeColor = TextMuted;
            subtitle.Location = new Point(33, 53);
            subtitle.Size = new Size(360, 22);
            subtitle.BackColor = PageBack;
            Controls.Add(subtitle);

            PictureBox logoBox = new PictureBox();
            logoBox.Image = logo;
            logoBox.SizeMode = PictureBoxSizeMode.Zoom;
            logoBox.Location = new Point(472, 25);
            logoBox.Size = new Size(130, 38);
            logoBox.BackColor = PageBack;
            Controls.Add(logoBox);

            Label modelLabel = SectionLabel("Khổ giấy hóa đơn", 32, 96);
            Controls.Add(modelLabel);
            model80Card = new SelectCard("Lormelin 80mm", "Khổ giấy K80");
            model80Card.Location = new Point(32, 122);
            model80Card.Size = new Size(276, 72);
            model80Card.Selected = true;
            // Each card click goes through SelectModel or SelectConnection. Those methods ignore
            // the click while busy.
            model80Card.Click += delegate { SelectModel("80"); };
            Controls.Add(model80Card);
            model58Card = new SelectCard("Lormelin 58mm", "Khổ giấy K58");
            model58Card.Location = new Point(332, 122);
            model58Card.Size = new Size(276, 72);
            model58Card.Click += delegate { SelectModel("58"); };
            Controls.Add(model58Card);

            printerNameLabel = new Label();
            printerNameLabel.Text = "Tên máy in";
            printerNameLabel.ForeColor = TextMuted;
            // The name row sits at y=368, below the status area that UpdateConnectionUi moves
            // between y=324 and y=352.
            printerNameLabel.Location = new Point(32, 374);
            printerNameLabel.Size = new Size(70, 22);
            printerNameLabel.BackColor = PageBack;
            Controls.Add(printerNameLabel);
            printerNameText = new TextBox();
            printerNameText.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
            printerNameText.Location = new Point(108, 368);
            printerNameText.Size = new Size(184, 30);
            printerNameText.Text = lastDefaultPrinterName;
            Controls.Add(printerNameText);

            Label connectionLabel = SectionLabel("Kiểu kết nối", 32, 214);
            Controls.Add(connectionLabel);
            usbCard = new SelectCard("USB", "Kết nối qua cổng USB");
            usbCard.Location = new Point(32, 240);
            usbCard.Size = new Size(276, 72);
            usbCard.Selected = true;
            usbCard.Click += delegate { SelectConnection("USB"); };
            Controls.Add(usbCard);
            lanCard = new SelectCard("LAN/Wi-Fi", "Kết nối qua mạng nội bộ");
            lanCard.Location = new Point(332, 240);
            lanCard.Size = new Size(276, 72);
            lanCard.Click += delegate { SelectConnection("LAN"); };
            Controls.Add(lanCard);

            ipLabel = new Label();
            ipLabel.Text = "Địa chỉ IP";
            ipLabel.ForeColor = TextMuted;
            // The IP pair and the USB pair take the same spot at y=320–326. UpdateConnectionUi
            // shows only one pair at a time.
            ipLabel.Location = new Point(32, 326);
            ipLabel.Size = new Size(70, 22);
            ipLabel.Visible = false;
            ipLabel.BackColor = PageBack;
            Controls.Add(ipLabel);
            ipCombo = new ComboBox();
            ipCombo.DropDownStyle = ComboBoxStyle.DropDown;
            ipCombo.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
            ipCombo.IntegralHeight = false;
            ipCombo.Location = new Point(108, 320);
            ipCombo.Size = new Size(238, 30);
            ipCombo.Visible = false;
            Controls.Add(ipCombo);

            usbPortLabel = new Label();
            usbPortLabel.Text = "Cổng USB";
            usbPortLabel.ForeColor = TextMuted;
            usbPortLabel.Location = new Point(32, 326);
            usbPortLabel.Size = new Size(70, 22);
            usbPortLabel.BackColor = PageBack;
            Controls.Add(usbPortLabel);
            usbPortCombo = new ComboBox();
            usbPortCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            usbPortCombo.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
            usbPortCombo.Location = new Point(108, 320);
            usbPortCombo.Size = new Size(386, 30);
            usbPortCombo.DropDownWidth = 500;
            usbPortCombo.AccessibleName = "Cổng USB máy in";
            // Runs only for a selection made by the user. During a rebuild, updatingUsbChoices is
            // true and ApplyUsbChoices updates cachedUsbPort itself.
            usbPortCombo.SelectedIndexChanged += delegate {
                if (updatingUsbChoices) return;
                FastUsbPrinter.UsbChoice selected = usbPortCombo.SelectedItem as FastUsbPrinter.UsbChoice;
                // A cleared selection gives an empty cachedUsbPort, which later counts as "no port
                // chosen".
                cachedUsbPort = selected == null ? "" : selected.Port;
                AppendAppLog("USB selected=" + cachedUsbPort);
                UpdateUsbSelectionUi();
            };
            Controls.Add(usbPortCombo);
            usbRefreshButton = new ModernButton("Quét lại", false);
            usbRefreshButton.Location = new Point(504, 318);
            usbRefreshButton.Size = new Size(104, 30);
            usbRefreshButton.Click += delegate { DetectUsbAsync(); };
            Controls.Add(usbRefreshButton);

            ipStatusLabel = new Label();
            ipStatusLabel.Text = "";
            ipStatusLabel.ForeColor = TextMuted;
            ipStatusLabel.Location = new Point(360, 318);
            ipStatusLabel.Size = new Size(248, 36);
            ipStatusLabel.Visible = false;
            ipStatusLabel.BackColor = PageBack;
            ipStatusLabel.TextAlign = ContentAlignment.MiddleLeft;
            Controls.Add(ipStatusLabel);

            // Set to hidden here and not made visible in this class. Many methods still update its
            // Message.
            statusBox = new InfoBox();
            statusBox.Location = new Point(32, 324);
            statusBox.Size = new Size(576, 38);
            statusBox.Message = "Chọn khổ giấy, cắm USB rồi bấm Cài Driver.";
            statusBox.Visible = false;
            Controls.Add(statusBox);

            testButton = new ModernButton("Kiểm tra cổng", false);
            testButton.Location = new Point(420, 410);
            testButton.Size = new Size(142, 34);
            testButton.Click += delegate { RunTestPrint(); };
            Controls.Add(testButton);

            installButton = new ModernButton("Cài Driver", true);
            installButton.Location = new Point(32, 410);
            installButton.Size = new Size(142, 34);
            installButton.Click += delegate { RunInstall(); };
            Controls.Add(installButton);

            logButton = new ModernButton("Lấy log", false);
            logButton.Location = new Point(292, 410);
            logButton.Size = new Size(104, 34);
            logButton.Click += delegate { CollectLogs(); };
            Controls.Add(logButton);

            cancelButton = new ModernButton("Hủy", false);
            cancelButton.Location = new Point(570, 410);
            cancelButton.Size = new Size(70, 34);
            cancelButton.Click += delegate { Close(); };
            Controls.Add(cancelButton);

            Label contact = new Label();
            contact.Text = "Cung cấp máy in, giấy in, thiết bị bán hàng - Hỗ trợ trọn đời - Hotline: 0900 000 000";
            contact.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
            contact.ForeColor = Color.FromArgb(192, 0, 0);
            contact.BackColor = PageBack;
            contact.TextAlign = ContentAlignment.MiddleCenter;
            contact.Location = new Point(20, 454);
            contact.Size = new Size(600, 22);
            Controls.Add(contact);

            // Sets the initial visibility and layout for USB mode before the window is first
            // shown.
            UpdateConnectionUi();
            // The first USB scan waits for Shown. DetectUsbAsync hands its result back through
            // BeginInvoke, which needs a window handle, and the worker drops the result if no
            // handle exists yet.
            Shown += delegate { DetectUsbAsync(); };
        }

        protected override void Dispose(bool disposing) {
            // The image is released here and not by the PictureBox or the success dialog, because
            // the form created it and it outlives both.
            if (disposing && logo != null) logo.Dispose();
            base.Dispose(disposing);
        }

        static Label SectionLabel(string text, int x, int y) {
            return new Label() {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(220, 20),
                ForeColor = Primary,
                BackColor = PageBack,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };
        }

        void SelectModel(string value) {
            if (busy) return;
            // The old default is taken before model changes. The name-box check below needs the
            // name that belonged to the previous width.
            string oldDefault = DefaultPrinterName(model);
            model = value;
            model80Card.Selected = value == "80";
            model58Card.Selected = value == "58";
            string newDefault = DefaultPrinterName(model);
            // The name box is changed only if it is blank or still holds a default name. For
            // example, switching from 80 to 58 turns "Lormelin 80mm" into "Lormelin 58mm", but a
            // typed name such as "Quầy 1" is kept.
            if (string.IsNullOrWhiteSpace(printerNameText.Text) ||
                string.Equals(printerNameText.Text.Trim(), oldDefault, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(printerNameText.Text.Trim(), lastDefaultPrinterName, StringComparison.OrdinalIgnoreCase)) {
                printerNameText.Text = newDefault;
            }
            // Stored for the next switch, whether or not the box was overwritten.
            lastDefaultPrinterName = newDefault;
        }

        void SelectConnection(string value) {
            // Ignored while busy, so a running job keeps the connection it started with.
            if (busy) return;
            connection = value;
            usbCard.Selected = value == "USB";
            lanCard.Selected = value == "LAN";
            UpdateConnectionUi();
            // Each switch starts discovery for the new mode. LAN runs a full scan that sets busy.
            // USB starts the lighter background port scan.
            if (connection == "LAN") ScanLan();
            else DetectUsbAsync();
        }

        void UpdateConnectionUi() {
            bool lan = connection == "LAN";
            ipLabel.Visible = lan;
            ipCombo.Visible = lan;
            usbPortLabel.Visible = !lan;
            usbPortCombo.Visible = !lan;
            usbRefreshButton.Visible = !lan;
            // Always shown. In USB mode it carries the port status text, and in LAN mode it
            // carries the scan result.
            ipStatusLabel.Visible = true;
            statusBox.Location = lan ? new Point(32, 352) : new Point(32, 324);
            if (lan) {
                ipStatusLabel.Location = new Point(360, 318);
                ipStatusLabel.Size = new Size(248, 36);
                ipStatusLabel.Text = "Đang chờ quét...";
                statusBox.Message = "Chọn IP hoặc nhập địa chỉ máy in rồi bấm Kiểm tra cổng.";
            }
            else {
                ipStatusLabel.Location = new Point(108, 348);
                ipStatusLabel.Size = new Size(500, 18);
                statusBox.Message = "Chọn khổ giấy, cắm USB rồi bấm Cài Driver.";
            }
            // Called last so the button states match the new mode. In LAN mode, Install and Test
            // are enabled unless busy.
            UpdateUsbSelectionUi();
        }

        void DetectUsbAsync() {
            // Returns at once while busy, while a scan is already running, or in LAN mode. So a
            // click on Quét lại during a scan starts nothing.
            if (busy || usbDetecting || connection != "USB") return;
            usbDetecting = true;
            // Disables the combo and buttons and shows the scanning text before the worker starts.
            UpdateUsbSelectionUi();
            ThreadPool.QueueUserWorkItem(delegate {
                List<FastUsbPrinter.UsbChoice> choices = new List<FastUsbPrinter.UsbChoice>();
                string error = "";
                // On failure, choices stays empty. The combo is then cleared and the exception
                // message is shown instead.
                try { choices = FastUsbPrinter.GetDetectedPorts(); }
                catch (Exception ex) { error = ex.Message; }
                // This check runs on the worker and the window can close right after it. So
                // BeginInvoke can still throw, which the catch below absorbs.
                if (IsDisposed || Disposing || !IsHandleCreated) return;
                try {
                    BeginInvoke((MethodInvoker)delegate {
                        if (IsDisposed || Disposing) return;
                        // usbDetecting is cleared only here, on the UI thread, just before the
                        // result is applied.
                        usbDetecting = false;
                        ApplyUsbChoices(choices);
                        // The error goes to the label only if the user has not switched to LAN in
                        // the meantime. It overwrites the text that ApplyUsbChoices has just set.
                        if (connection == "USB" && error.Length > 0) ipStatusLabel.Text = error;
                    });
                } catch (InvalidOperationException) {
                }
            });
        }

        void ApplyUsbChoices(List<FastUsbPrinter.UsbChoice> choices) {
            // Captured before the rebuild, because clearing the items changes the selection.
            string oldPort = cachedUsbPort;
            updatingUsbChoices = true;
            usbPortCombo.BeginUpdate();
            try {
                usbPortCombo.Items.Clear();
                foreach (FastUsbPrinter.UsbChoice choice in choices) {
                    int index = usbPortCombo.Items.Add(choice);
                    // Keeps the user's port selected across rescans, comparing without regard to
                    // case. If the old port is gone, nothing is selected.
                    if (string.Equals(choice.Port, oldPort, StringComparison.OrdinalIgnoreCase)) usbPortCombo.SelectedIndex = index;
                }
                // Auto-selects only on a first pick. Exactly one device must be found and no port
                // chosen before. A vanished old port with one new device leaves the combo empty,
                // so the user must choose.
                if (usbPortCombo.SelectedIndex < 0 && oldPort.Length == 0 && choices.Count == 1) usbPortCombo.SelectedIndex = 0;
            }
            finally {
                usbPortCombo.EndUpdate();
                updatingUsbChoices = false;
            }
            FastUsbPrinter.UsbChoice selected = usbPortCombo.SelectedItem as FastUsbPrinter.UsbChoice;
            // Derived from the combo after the rebuild. If the old port disappeared, this sets the
            // cached port back to "".
            cachedUsbPort = selected == null ? "" : selected.Port;
            AppendAppLog("USB scan count=" + choices.Count + " selected=" + cachedUsbPort);
            UpdateUsbSelectionUi();
        }

        void UpdateUsbSelectionUi() {
            bool usbMode = connection == "USB";
            usbPortCombo.Enabled = !busy && !usbDetecting;
            usbRefreshButton.Enabled = !busy && !usbDetecting;
            // In USB mode, Install and Test need a finished scan and a selected item. In LAN mode
            // this check always passes.
            bool ready = !usbMode || (!usbDetecting && usbPortCombo.SelectedItem != null);
            installButton.Enabled = busy ? false : ready;
            testButton.Enabled = busy ? false : ready;
            // In LAN mode the shared status label belongs to the LAN scan, so the USB texts below
            // are skipped.
            if (!usbMode) return;
            // Order matters: scanning comes first, then a chosen port, then the count of ports
            // found but not chosen, then the no-device hint. For example, 3 items with none chosen
            // show the "found 3" message.
            if (usbDetecting) ipStatusLabel.Text = "Đang dò cổng USB...";
            else if (cachedUsbPort.Length > 0) ipStatusLabel.Text = "Đã chọn cổng " + cachedUsbPort;
            else if (usbPortCombo.Items.Count > 0) ipStatusLabel.Text = "Tìm thấy " + usbPortCombo.Items.Count + " cổng USB, vui lòng chọn";
            else ipStatusLabel.Text = "Chưa thấy máy in USB. Kiểm tra dây, bật máy rồi Quét lại.";
        }

        bool ValidateUsbSelection() {
            // This checks the combo, not cachedUsbPort, which a failed test may have filled with a
            // detected port.
            if (!usbDetecting && usbPortCombo.SelectedItem != null) return true;
            ShowError(usbDetecting ? "Đang dò cổng USB, vui lòng chờ." : "Vui lòng chọn cổng USB của máy in cần cài hoặc bấm Quét lại.");
            return false;
        }

        void ScanLan() {
            // A LAN scan marks the form busy. It cannot overlap an install, and it disables the
            // name box and cards.
            SetBusy(true, null);
            ipStatusLabel.Text = "Đang quét máy in...";
            statusBox.Message = "Chọn IP hoặc nhập địa chỉ máy in rồi bấm Kiểm tra cổng.";
            // Copies are taken on the UI thread. The worker must not read controls, and a later
            // change must not alter the running scan.
            string selectedModel = model;
            string selectedPrinterName = CurrentPrinterName();
            ThreadPool.QueueUserWorkItem(delegate {
                CoreResult result = CoreRunner.Run("ScanLan", selectedModel, "LAN", "", "", selectedPrinterName, false);
                BeginInvokeIfOpen(delegate {
                    SetBusy(false, null);
                    ipCombo.Items.Clear();
                    if (result.Ok) {
                        // A successful scan returns a comma-separated list. For a message of "a,
                        // ,b," the items become a and b, because empty parts are dropped and
                        // blanks are trimmed away.
                        string[] values = result.Message.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string value in values) {
                            string trimmed = value.Trim();
                            if (trimmed.Length > 0) ipCombo.Items.Add(trimmed);
                        }
                        // The first address found is preselected. Since the combo is editable, the
                        // user can still replace it.
                        if (ipCombo.Items.Count > 0) ipCombo.SelectedIndex = 0;
                        if (ipCombo.Items.Count == 1) ipStatusLabel.Text = "Đã tìm thấy 1 máy in, vui lòng chọn";
                        else if (ipCombo.Items.Count > 1) ipStatusLabel.Text = "Đã tìm thấy " + ipCombo.Items.Count + " máy in, vui lòng chọn";
                        else ipStatusLabel.Text = "Không tự tìm thấy, có thể nhập IP";
                    }
                    else ipStatusLabel.Text = result.Message;
                });
            });
        }

        void RunTestPrint() {
            if (busy) return;
            string validationError;
            // The checks run in a fixed order: printer name first, then the LAN address, then the
            // USB selection. Only the first failure is reported.
            if (!ValidatePrinterNameInput(out validationError)) {
                ShowError(validationError);
                return;
            }
            if (connection == "LAN" && string.IsNullOrWhiteSpace(ipCombo.Text)) {
                ShowError("Vui lòng nhập IP máy in LAN/Wi-Fi.");
                return;
            }
            // USB tests go straight to the printer through FastUsbPrinter. LAN tests go through
            // the CoreRunner path.
            if (connection == "USB") {
                if (!ValidateUsbSelection()) return;
                RunFastUsbTest();
                return;
            }
            RunCoreAction("TestPrint", "Đang kiểm tra cổng và in phiếu...", delegate(CoreResult result) {
                if (result.Ok) {
                    statusBox.Message = result.Message;
                    MessageBox.Show(this, result.Message, "Kiểm tra cổng", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else ShowError(result.Message);
            });
        }

        void RunFastUsbTest() {
            SetBusy(true, "Đang in phiếu kiểm tra...");
            string selectedModel = model;
            // The cached port is passed as a hint. The result reports the port actually used in
            // the out parameter.
            string knownPort = cachedUsbPort;
            string selectedPrinterName = CurrentPrinterName();
            ThreadPool.QueueUserWorkItem(delegate {
                string message;
                string port;
                bool ok = FastUsbPrinter.TryPrintTest(selectedModel, knownPort, selectedPrinterName, out message, out port);
                BeginInvokeIfOpen(delegate {
                    SetBusy(false, null);
                    if (ok) {
                        // A successful test stores the port that answered, which may differ from
                        // the hint.
                        cachedUsbPort = port;
                        statusBox.Message = message;
                        MessageBox.Show(this, message, "Kiểm tra cổng", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    // A port can be reported even when printing fails. It is still cached, so a
                    // later install or test starts from it.
                    if (!string.IsNullOrWhiteSpace(port)) {
                        cachedUsbPort = port;
                        ipStatusLabel.Text = "Đã phát hiện cổng " + port;
                    }
                    ShowError(message);
                });
            });
        }

        void RunInstall() {
            if (busy) return;
            string validationError;
            if (!ValidatePrinterNameInput(out validationError)) {
                ShowError(validationError);
                return;
            }
            if (connection == "LAN" && string.IsNullOrWhiteSpace(ipCombo.Text)) {
                ShowError("Vui lòng nhập IP máy in LAN/Wi-Fi.");
                return;
            }
            // USB installs use the direct path, which has its own fallback. LAN installs use
            // FastLanInstaller with the typed or chosen address.
            if (connection == "USB") {
                if (!ValidateUsbSelection()) return;
                RunFastUsbInstall();
                return;
            }
            RunFastLanInstall();
        }

        void RunFastLanInstall() {
            SetBusy(true, "Đang cài driver và tạo máy in LAN/Wi-Fi...");
            string selectedModel = model;
            // The address comes from the combo text, so typed addresses work. It is trimmed here,
            // while RunTestPrint only checks that it is not blank.
            string selectedIp = ipCombo.Text.Trim();
            string selectedPrinterName = CurrentPrinterName();
            ThreadPool.QueueUserWorkItem(delegate {
                CoreResult result = FastLanInstaller.Install(selectedModel, selectedIp, selectedPrinterName);
                BeginInvokeIfOpen(delegate {
                    SetBusy(false, null);
                    CompleteInstallResult(result);
                });
            });
        }

        void RunFastUsbInstall() {
            SetBusy(true, "Đang tạo máy in USB...");
            string selectedModel = model;
            string selectedPort = cachedUsbPort;
            string selectedPrinterName = CurrentPrinterName();
            ThreadPool.QueueUserWorkItem(delegate {
                CoreResult result;
                string message;
                string port;
                // The cached port is confirmed or replaced by detection before installing. Only a
                // detected port is passed to the installer.
                if (!FastUsbPrinter.TryDetectPort(selectedPort, out message, out port)) {
                    result = CoreResult.Fail(message);
                }
                else {
                    // Replaces the local copy. The UI delegate below then caches the port that was
                    // detected, not the stale one.
                    selectedPort = port;
                    result = FastUsbInstaller.Install(selectedModel, selectedPort, selectedPrinterName);
                }
                BeginInvokeIfOpen(delegate {
                    SetBusy(false, null);
                    if (result.Ok) {
                        if (!string.IsNullOrWhiteSpace(selectedPort)) {
                            cachedUsbPort = selectedPort;
                            ipStatusLabel.Text = "Đã phát hiện cổng " + selectedPort;
                        }
                        CompleteInstallResult(result);
                    }
                    else {
                        // On failure the port is cached before the fallback starts. RunCoreAction
                        // reads cachedUsbPort when it begins, so the fallback gets the port that
                        // was just detected.
                        if (!string.IsNullOrWhiteSpace(selectedPort)) {
                            cachedUsbPort = selectedPort;
                            ipStatusLabel.Text = "Đã phát hiện cổng " + selectedPort;
                        }
                        statusBox.Message = "Đang cài theo chế độ tương thích...";
                        // Both a failed detection and a failed install lead here. The second
                        // attempt runs CoreRunner's Install action and calls SetBusy(true) again
                        // on its own.
                        RunCoreAction("Install", "Đang cài driver và tạo máy in...", delegate(CoreResult fallback) {
                            CompleteInstallResult(fallback);
                        });
                    }
                });
            });
        }

        void CompleteInstallResult(CoreResult result) {
            if (result.Ok) {
                // Line breaks are turned into spaces so the message fits the one-line status box.
                statusBox.Message = result.Message.Replace("\r", " ").Replace("\n", " ");
                // The name shown in the dialog comes from the installer's message when it has one
                // (see ExtractTargetPrinterName).
                using (SuccessForm success = new SuccessForm(ExtractTargetPrinterName(result.Message), logo)) {
                    success.ShowDialog(this);
                }
                // A successful install closes the main window once the dialog is dismissed. A
                // failure leaves the window open for another attempt.
                Close();
                return;
            }
            ShowError(result.Message);
        }

        void RunCoreAction(string action, string busyMessage, Action<CoreResult> complete) {
            SetBusy(true, busyMessage);
            string selectedModel = model;
            string selectedConnection = connection;
            string ip = ipCombo.Text.Trim();
            // The port is passed only in USB mode. In LAN mode an empty string goes instead.
            string usbPort = selectedConnection == "USB" ? cachedUsbPort : "";
            string printerName = CurrentPrinterName();
            ThreadPool.QueueUserWorkItem(delegate {
                // The last argument is true exactly when the connection is USB.
                CoreResult result = CoreRunner.Run(action, selectedModel, selectedConnection, ip, usbPort, printerName, selectedConnection == "USB");
                BeginInvokeIfOpen(delegate {
                    SetBusy(false, null);
                    // The caller's callback runs on the UI thread after busy is cleared, so it can
                    // show dialogs or start another action.
                    complete(result);
                });
            });
        }

        /// <summary>
        /// Hands a worker's result back to the window. The window can be closed while the worker
        /// runs, and then BeginInvoke throws and the result is dropped.
        /// </summary>
        void BeginInvokeIfOpen(MethodInvoker action) {
            try {
                BeginInvoke(action);
            } catch (InvalidOperationException) {
            }
        }

        string SelectedPrinterName() {
            // Returns the same value as CurrentPrinterName, including the fallback to the width's
            // default.
            return CurrentPrinterName();
        }

        static string DefaultPrinterName(string selectedModel) {
            // Any value other than "58" gets the 80 mm name.
            return selectedModel == "58" ? "Lormelin 58mm" : "Lormelin 80mm";
        }

        /// <summary>
        /// A blank box falls back to the default name for the current model, such as "Lormelin
        /// 58mm".
        /// </summary>
        string CurrentPrinterName() {
            string value = printerNameText.Text.Trim();
            if (!string.IsNullOrWhiteSpace(value)) return value;
            return DefaultPrinterName(model);
        }

        bool ValidatePrinterNameInput(out string error) {
            error = "";
            // The name is trimmed, and a blank box becomes the default name, before the checks
            // below.
            string value = CurrentPrinterName();
            if (string.IsNullOrWhiteSpace(value)) {
                error = "Vui lòng nhập tên máy in.";
                return false;
            }
            // The limit applies to the trimmed name. 80 characters pass and 81 fail.
            if (value.Length > 80) {
                error = "Tên máy in quá dài. Vui lòng nhập tối đa 80 ký tự.";
                return false;
            }
            // Rejects the characters that Windows does not allow in file names. For example,
            // "Quầy/1" fails because of the slash.
            if (Regex.IsMatch(value, @"[\\/:*?""<>|]")) {
                error = "Tên máy in không được chứa các ký tự: \\ / : * ? \" < > |";
                return false;
            }
            return true;
        }

        string ExtractTargetPrinterName(string message) {
            if (!string.IsNullOrWhiteSpace(message)) {
                // Takes the rest of the line after the label in the pattern. ".+" stops at a line
                // break, so "…đích: Quầy 1\r\nOK" gives "Quầy 1".
                Match match = Regex.Match(message, @"Chọn máy in đích:\s*(.+)", RegexOptions.IgnoreCase);
                if (match.Success) return match.Groups[1].Value.Trim();
            }
            // Without that label, the dialog falls back to the name in the box, or the default
            // name.
            return SelectedPrinterName();
        }

        void SetBusy(bool value, string message) {
            busy = value;
            // The Install and Test states set here are provisional. UpdateUsbSelectionUi, called
            // below, turns them off again in USB mode when no port is ready.
            testButton.Enabled = !value;
            installButton.Enabled = !value;
            logButton.Enabled = !value;
            cancelButton.Enabled = !value;
            model80Card.Enabled = !value;
            model58Card.Enabled = !value;
            usbCard.Enabled = !value;
            lanCard.Enabled = !value;
            ipCombo.Enabled = !value;
            printerNameText.Enabled = !value;
            UpdateUsbSelectionUi();
            // A null or empty message leaves the previous status text in place. The completion
            // handlers use that when they call SetBusy(false, null).
            if (!string.IsNullOrEmpty(message)) statusBox.Message = message;
            Cursor = value ? Cursors.WaitCursor : Cursors.Default;
        }

        void ShowError(string message) {
            statusBox.Message = message;
            MessageBox.Show(this, message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Gathers the logs into a new desktop folder named to the second, for example
        /// Lormelin_Log_20240105_093012. Any failure is reported in a single error message.
        /// </summary>
        void CollectLogs() {
            try {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // Falls back to the user profile folder when no desktop path is available.
                if (string.IsNullOrWhiteSpace(desktop)) desktop = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string folder = Path.Combine(desktop, "Lormelin_Log_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                Directory.CreateDirectory(folder);
                // Logs are collected from two folders under local application data and from the
                // logs folder in the working directory. Folders that do not exist are skipped.
                string nativeLogDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LormelinDriverNative", "logs");
                string uiLogDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LormelinDriverCleanUi", "logs");
                CopyLogDirectory(nativeLogDir, Path.Combine(folder, "native-logs"));
                CopyLogDirectory(uiLogDir, Path.Combine(folder, "ui-error-logs"));
                CopyLogDirectory(Path.Combine(RuntimeFiles.WorkDir, "logs"), Path.Combine(folder, "app-logs"));
                CopySingleLog(Path.Combine(RuntimeFiles.WorkDir, "setup-preinstall.log"), folder);
                WritePrinterSnapshot(Path.Combine(folder, "printer-snapshot.txt"));
                // Opens the new folder in Explorer. The path is quoted because it may contain
                // spaces.
                Process.Start("explorer.exe", "\"" + folder + "\"");
                MessageBox.Show(this, "Đã gom log tại:\r\n" + folder, "Lấy log", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { ShowError("Không lấy được log. " + ex.Message); }
        }

        static void CopyLogDirectory(string sourceDir, string targetDir) {
            // A missing source folder is skipped without error, and then no target folder is
            // created.
            if (!Directory.Exists(sourceDir)) return;
            Directory.CreateDirectory(targetDir);
            // Copies only the top level and overwrites files of the same name. Subfolders of a log
            // folder are not included.
            foreach (string file in Directory.GetFiles(sourceDir, "*", SearchOption.TopDirectoryOnly)) {
                string target = Path.Combine(targetDir, Path.GetFileName(file));
                File.Copy(file, target, true);
            }
        }

        static void CopySingleLog(string sourceFile, string targetDir) {
            // A missing file is skipped without error.
            if (!File.Exists(sourceFile)) return;
            File.Copy(sourceFile, Path.Combine(targetDir, Path.GetFileName(sourceFile)), true);
        }

        static void WritePrinterSnapshot(string path) {
            StringBuilder text = new StringBuilder();
            text.AppendLine("Lormelin diagnostic snapshot");
            text.AppendLine("Build: " + BuildMarker);
            text.AppendLine("Time: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            text.AppendLine("OS: " + Environment.OSVersion);
            text.AppendLine("64-bit OS: " + Environment.Is64BitOperatingSystem);
            text.AppendLine("AppDir: " + RuntimeFiles.WorkDir);
            text.AppendLine();
            text.AppendLine("[Printers]");
            // Each query section has its own catch. A failed query writes an error line, and the
            // other sections are still written.
            try {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name,DriverName,PortName,PrinterStatus,WorkOffline FROM Win32_Printer")) {
                    foreach (ManagementObject obj in searcher.Get()) {
                        text.AppendLine(Convert.ToString(obj["Name"]) + " | Driver=" + Convert.ToString(obj["DriverName"]) + " | Port=" + Convert.ToString(obj["PortName"]) + " | Status=" + Convert.ToString(obj["PrinterStatus"]) + " | Offline=" + Convert.ToString(obj["WorkOffline"]));
                    }
                }
            }
            catch (Exception ex) { text.AppendLine("Printer snapshot error: " + ex.Message); }
            text.AppendLine();
            text.AppendLine("[USB PnP]");
            AppendUsbPnpSnapshot(text);
            text.AppendLine();
            text.AppendLine("[TCP/IP Ports]");
            try {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name,HostAddress,PortNumber FROM Win32_TCPIPPrinterPort")) {
                    foreach (ManagementObject obj in searcher.Get()) {
                        text.AppendLine(Convert.ToString(obj["Name"]) + " | Host=" + Convert.ToString(obj["HostAddress"]) + " | Port=" + Convert.ToString(obj["PortNumber"]));
                    }
                }
            }
            catch (Exception ex) { text.AppendLine("Port snapshot error: " + ex.Message); }
            // This write is not guarded. An I/O failure here goes up to CollectLogs, which reports
            // it as a single error.
            File.WriteAllText(path, text.ToString(), Encoding.UTF8);
        }

        static void AppendUsbPnpSnapshot(StringBuilder text) {
            try {
                // The snapshot includes any PnP device whose ID starts with USB, not only
                // printer-class entries.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name,Description,Manufacturer,PNPDeviceID,ConfigManagerErrorCode FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USBPRINT%' OR PNPDeviceID LIKE 'USB%'")) {
                    foreach (ManagementObject obj in searcher.Get()) {
                        string pnp = Convert.ToString(obj["PNPDeviceID"]);
                        string port = "";
                        try {
                            // The port name is read from the device's registry parameters. A
                            // missing key or a failed read leaves the Port column empty.
                            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\" + pnp + "\\Device Parameters")) {
                                object value = key == null ? null : key.GetValue("PortName");
                                if (value != null) port = Convert.ToString(value);
                            }
                        }
                        catch {
                        }
                        text.AppendLine(Convert.ToString(obj["Name"]) + " | Desc=" + Convert.ToString(obj["Description"]) + " | Mfg=" + Convert.ToString(obj["Manufacturer"]) + " | Code=" + Convert.ToString(obj["ConfigManagerErrorCode"]) + " | Port=" + port + " | Id=" + pnp);
                    }
                }
            }
            catch (Exception ex) {
                text.AppendLine("USB PnP snapshot error: " + ex.Message);
            }
        }

        /// <summary>
        /// Appends a line with a timestamp to the working directory's log. All exceptions are
        /// swallowed, so logging never interrupts the UI.
        /// </summary>
        static void AppendAppLog(string message) {
            try {
                string logDir = Path.Combine(RuntimeFiles.WorkDir, "logs");
                Directory.CreateDirectory(logDir);
                string path = Path.Combine(logDir, "lormelin-app.log");
                File.AppendAllText(path, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + message + Environment.NewLine, Encoding.UTF8);
            }
            catch {
            }
        }
    }
}
