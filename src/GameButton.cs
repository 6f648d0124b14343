/*
 * A custom-painted WinForms button: the constructor sets flat, borderless dark-blue defaults, and
 * OnPaint draws a vertical gradient, a one-pixel border and centered text, switching to gray tones
 * when disabled.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;


class GameButton : Button
{
    public GameButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Font = new Font("Segoe UI", 11, FontStyle.Bold);
        ForeColor = Color.White;

        BackColor = Color.FromArgb(35, 60, 88);

        Cursor = Cursors.Hand;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Rectangle rect = ClientRectangle;
        // LinearGradientBrush throws on a zero-size rectangle, so an empty control paints nothing.
        if (rect.Width < 1 || rect.Height < 1)
            return;

        Color top = Enabled ? BackColor : Color.FromArgb(40, 45, 50);
        // Each channel is halved, so the default (35,60,88) fades to (17,30,44).
        Color bottom = Color.FromArgb(top.R / 2, top.G / 2, top.B / 2);

        // An angle of 90 degrees runs the gradient from top to bottom.
        using (LinearGradientBrush brush = new LinearGradientBrush(rect, top, bottom, 90f))
        {
            e.Graphics.FillRectangle(brush, rect);
        }

        using (Pen border = new Pen(Enabled ? Color.FromArgb(130, 185, 218) : Color.Gray))
        {
            // DrawRectangle draws one pixel past the given size, so subtracting one keeps the
            // right and bottom edges visible.
            e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        }

        TextRenderer.DrawText(e.Graphics, Text, Font, rect, Enabled ? ForeColor : Color.Gray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
