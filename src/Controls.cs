using System.Drawing;
using System.Windows.Forms;

namespace ShatteredMindsTrainer
{
    /// <summary>
    /// A panel with a 1 px border in BorderColor.
    /// </summary>
    public class BorderPanel : Panel
    {
        public Color BorderColor;

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            using (var pen = new Pen(BorderColor)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }

    /// <summary>
    /// A flat button that draws its text in ForeColor when disabled too, where a plain Button
    /// draws it grey and embossed, so the form's Disabled colour shows.
    /// </summary>
    public class TrainerButton : Button
    {
        protected override void OnPaint(PaintEventArgs e) {
            if (Enabled) { base.OnPaint(e); return; }
            e.Graphics.Clear(BackColor);
            if (FlatAppearance.BorderSize > 0)
                using (var pen = new Pen(FlatAppearance.BorderColor)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
