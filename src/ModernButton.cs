using System.Drawing;
using System.Windows.Forms;

namespace MelbeVo {
    /// <summary>
    /// A flat button. The primary one is filled with the brand colour, the others are white with a
    /// thin border.
    /// </summary>
    internal sealed class ModernButton : Button {
        public ModernButton(string text, bool primary) {
            Text = text;
            FlatStyle = FlatStyle.Flat;
            Cursor = Cursors.Hand;
            Font = new Font("Segoe UI", 9F, primary ? FontStyle.Bold : FontStyle.Regular);
            BackColor = primary ? Color.FromArgb(0, 76, 135) : Color.White;
            ForeColor = primary ? Color.White : Color.FromArgb(15, 32, 61);
            FlatAppearance.BorderColor = primary ? Color.FromArgb(0, 76, 135) : Color.FromArgb(190, 200, 215);
            UseVisualStyleBackColor = false;
        }
    }
}
