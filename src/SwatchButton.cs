/*
 * Draws a circular colour swatch into a square bitmap scaled by the DPI factor and shows it as the
 * button image. The constructor and every checked-state change call Render, which adds an accent
 * ring when checked, swaps in a fresh bitmap and disposes the previous one.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace Cappy
{
    /// <summary>
    /// A toolstrip button that renders a colour swatch as its image. Selected state draws an
    /// accent outline around the swatch.
    /// </summary>
    class SwatchButton : ToolStripButton
    {
        private readonly Color color;
        private readonly int size;

        public SwatchButton(Color color, string name, float dpi)
        {
            this.color = color;
            // At dpi 1.5 the bitmap is 30 pixels square; the cast truncates, so 1.33 gives 26.
            this.size = (int)(20f * dpi);
            this.ToolTipText = name;
            this.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.Padding = new Padding((int)(2f * dpi));
            this.Margin = new Padding(0);
            Render();
        }

        protected override void OnCheckedChanged(EventArgs e)
        {
            base.OnCheckedChanged(e);
            Render();
        }

        private void Render()
        {
            // The old image is disposed only after the new bitmap is assigned, so the button never
            // holds a disposed image.
            Image old = this.Image;
            Bitmap bmp = new Bitmap(size, size);
            using (Graphics g = Graphics.FromImage(bmp))
            using (SolidBrush fill = new SolidBrush(color))
            using (Pen border = new Pen(Theme.Border, 1f))
            using (Pen ring = new Pen(Theme.Accent, size * 0.12f))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // A fifth of the size on each side leaves room for the ring: at size 30 the swatch
                // spans 6 to 24, while the ring's path runs from 2.1 to 27.9.
                float inset = size * 0.2f;
                g.FillEllipse(fill, inset, inset, size - inset * 2f, size - inset * 2f);
                g.DrawEllipse(border, inset, inset, size - inset * 2f, size - inset * 2f);
                if (Checked)
                {
                    g.DrawEllipse(ring, size * 0.07f, size * 0.07f,
                        size * 0.86f, size * 0.86f);
                }
            }
            this.Image = bmp;
            if (old != null) old.Dispose();
        }
    }
}
