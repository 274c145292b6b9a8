using System.Drawing;
using System.Windows.Forms;

namespace TheSessionFullCG
{
    /// <summary>
    /// A panel with a one-pixel border in BorderColor along its edge.
    /// </summary>
    public sealed class BorderPanel : Panel
    {
        public Color BorderColor { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen pen = new Pen(BorderColor))
            {
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
        }
    }

    /// <summary>
    /// A flat button that keeps its own ForeColor while disabled. A stock button ignores it then
    /// and draws the text embossed in system grey, which SetPrimary and SetDark don't want.
    /// </summary>
    public sealed class StyledButton : Button
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            if (Enabled)
            {
                base.OnPaint(e);
                return;
            }
            // A disabled button gives no mouse feedback, so its background, border and text are
            // all there is to draw.
            e.Graphics.Clear(BackColor);
            using (Pen pen = new Pen(FlatAppearance.BorderColor))
            {
                for (int i = 0; i < FlatAppearance.BorderSize; i++)
                {
                    e.Graphics.DrawRectangle(pen, i, i, Width - 1 - 2 * i, Height - 1 - 2 * i);
                }
            }
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}
