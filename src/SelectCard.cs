/*
 * Paints everything itself: OnPaint clears to a background, then draws a border and the two texts,
 * with colours picked from the selected and enabled states. Setting Selected and toggling Enabled
 * both invalidate, so the next paint shows the change. Selected is a plain flag, and nothing here
 * clears it on other cards.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MelbeVo {
    /// <summary>
    /// A clickable card with a title and a subtitle. The text is painted rather than placed in
    /// child labels, so a click anywhere on the card reaches the card's own Click event.
    /// </summary>
    internal sealed class SelectCard : Control {
        static readonly Color Primary = Color.FromArgb(0, 76, 135);
        static readonly Color Border = Color.FromArgb(210, 218, 230);
        static readonly Color SelectedBack = Color.FromArgb(232, 242, 252);
        readonly string title;
        readonly string subtitle;
        bool selected;

        public SelectCard(string title, string subtitle) {
            this.title = title;
            this.subtitle = subtitle;
            Cursor = Cursors.Hand;
            // UserPaint with AllPaintingInWmPaint and double buffering makes OnPaint the only
            // drawing, without flicker; ResizeRedraw repaints on resize, since the border follows
            // Width and Height.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        public bool Selected {
            get { return selected; }
            set {
                selected = value;
                Invalidate();
            }
        }

        protected override void OnEnabledChanged(System.EventArgs e) {
            base.OnEnabledChanged(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.Clear(selected ? SelectedBack : Color.White);
            using (Pen pen = new Pen(selected ? Primary : Border, selected ? 2F : 1F)) {
                // Inset so the 2-pixel selected border stays inside the card: on a 200 by 80 card
                // the frame runs from (1,1) to (198,78).
                e.Graphics.DrawRectangle(pen, 1, 1, Width - 3, Height - 3);
            }
            Color titleColor = Enabled ? (selected ? Primary : Color.FromArgb(15, 32, 61)) : SystemColors.GrayText;
            using (Font titleFont = new Font("Segoe UI", 11F, FontStyle.Bold)) {
                TextRenderer.DrawText(e.Graphics, title, titleFont, new Point(18, 14), titleColor);
            }
            TextRenderer.DrawText(e.Graphics, subtitle, Font, new Point(19, 42), Enabled ? Color.FromArgb(86, 102, 125) : SystemColors.GrayText);
        }
    }
}
