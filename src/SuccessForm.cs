/*
 * Builds a fixed dialog with absolute positions in a 420 by 220 client area: a logo, a bold
 * confirmation line, the printer name and a close button. The button's DialogResult closes the
 * form with OK, and AcceptButton makes Enter do the same.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MelbeVo {
    /// <summary>
    /// The dialog after a good install. The logo belongs to MainForm, which disposes it.
    /// </summary>
    internal sealed class SuccessForm : Form {
        public SuccessForm(string printerName, Image logo) {
            Text = "Cài đặt thành công";
            ClientSize = new Size(420, 220);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9F, FontStyle.Regular);
            BackColor = Color.White;

            PictureBox logoBox = new PictureBox();
            // A null logo, as RuntimeFiles.LoadImage gives for a missing file, leaves the box
            // blank.
            logoBox.Image = logo;
            logoBox.SizeMode = PictureBoxSizeMode.Zoom;
            // Centred, since (420 - 130) / 2 = 145.
            logoBox.Location = new Point(145, 20);
            logoBox.Size = new Size(130, 38);
            Controls.Add(logoBox);

            Label done = new Label();
            done.Text = "Đã cài driver và tạo máy in thành công.";
            done.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            done.ForeColor = Color.FromArgb(0, 76, 135);
            done.TextAlign = ContentAlignment.MiddleCenter;
            done.Location = new Point(20, 72);
            done.Size = new Size(380, 26);
            Controls.Add(done);

            Label name = new Label();
            name.Text = "Tên máy in: " + printerName;
            name.ForeColor = Color.FromArgb(15, 32, 61);
            name.TextAlign = ContentAlignment.MiddleCenter;
            name.Location = new Point(20, 104);
            // Two lines high so a long printer name wraps rather than being cut off.
            name.Size = new Size(380, 40);
            Controls.Add(name);

            ModernButton ok = new ModernButton("Đóng", true);
            ok.DialogResult = DialogResult.OK;
            // (420 - 100) / 2 = 160 centres the button.
            ok.Location = new Point(160, 160);
            ok.Size = new Size(100, 34);
            Controls.Add(ok);
            AcceptButton = ok;
        }
    }
}
