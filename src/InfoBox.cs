/*
 * A Label styled as a bordered status strip with left-aligned, vertically centred text;
 * AutoEllipsis ends overlong text with an ellipsis, and Message just reads and writes Text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MelbeVo {
    /// <summary>
    /// A one-line status box on a light blue background.
    /// </summary>
    internal sealed class InfoBox : Label {
        public InfoBox() {
            BackColor = Color.FromArgb(232, 242, 252);
            ForeColor = Color.FromArgb(0, 76, 135);
            BorderStyle = BorderStyle.FixedSingle;
            TextAlign = ContentAlignment.MiddleLeft;
            AutoEllipsis = true;
            Padding = new Padding(8, 0, 8, 0);
        }

        public string Message {
            get { return Text; }
            set { Text = value; }
        }
    }
}
