using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Cappy {
    /// <summary>
    /// Freezes the current screen state and lets the user drag a region over a
    /// dimmed copy of it, like Snipping Tool's rectangle mode. Capturing before
    /// the overlay opens is what freezes things such as tooltips that would
    /// otherwise vanish the moment the mouse moves.
    /// </summary>
    public class Capture {
        /// <summary>The whole virtual desktop, spanning every monitor.</summary>
        public static Rectangle VirtualScreen() {
            return SystemInformation.VirtualScreen;
        }

        public static Bitmap Screen(Rectangle bounds) {
            // Format32bppArgb matches the format SelectRegion asks for when it crops, and it gives
            // the overlay an alpha channel to draw from.
            Bitmap bmp = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp)) {
                // Copies into the bitmap's own origin, so a virtual screen with negative
                // coordinates, such as a monitor left of the primary, still lands at 0,0.
                g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size, CopyPixelOperation.SourceCopy);
            }
            return bmp;
        }

        /// <returns>
        /// The cropped selection, or null when the user cancelled. The result is
        /// a copy independent of the frozen source.
        /// </returns>
        public static Bitmap SelectRegion(Bitmap shot, Rectangle bounds) {
            using (Overlay overlay = new Overlay(shot, bounds)) {
                overlay.ShowDialog();
                if (overlay.Result.IsEmpty) return null;
                // The result rectangle is in overlay client coordinates, which match bitmap pixels
                // because the overlay is sized to the same bounds as the capture and client
                // coordinates are clamped to it.
                return shot.Clone(overlay.Result, PixelFormat.Format32bppArgb);
            }
        }
    }

    /// <summary>
    /// Borderless topmost form covering the captured bounds. It draws the dimmed capture and shows
    /// the selection undimmed. Result stays empty unless a drag of at least 3 by 3 pixels finishes.
    /// </summary>
    public class Overlay : Form {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        private static readonly Font LabelFont = new Font("Segoe UI", 10, FontStyle.Bold, GraphicsUnit.Point);

        private readonly Bitmap shot;
        // The capture at reduced brightness, drawn behind the selection, which
        // shows the undimmed capture.
        private readonly Bitmap dim;
        public Rectangle Result { get { return result; } }
        private Rectangle sel = Rectangle.Empty;
        private Point start;
        private bool dragging;
        private Rectangle result = Rectangle.Empty;

        public Overlay(Bitmap shot, Rectangle bounds) {
            this.shot = shot;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            // Scaling is off so that one client pixel stays one bitmap pixel; any scaling would
            // shift the crop away from what the user saw.
            AutoScaleMode = AutoScaleMode.None;
            Bounds = bounds;
            TopMost = true;
            ShowInTaskbar = false;
            KeyPreview = true;
            Cursor = Cursors.Cross;
            // Opaque with all painting in WM_PAINT skips the background erase, since OnPaint
            // always covers the clip with the dimmed image; this avoids flicker while dragging.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            // Drawn once rather than on every repaint, so dragging stays fast.
            dim = new Bitmap(shot.Width, shot.Height, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(dim))
            using (SolidBrush veil = new SolidBrush(Color.FromArgb(110, 0, 0, 0))) {
                g.DrawImageUnscaled(shot, 0, 0);
                g.FillRectangle(veil, 0, 0, shot.Width, shot.Height);
            }
        }

        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            Activate();
            // Activate alone may not take the foreground when launched by the hotkey or another
            // process, and without focus the Escape key would not arrive.
            SetForegroundWindow(Handle);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            // Nearest-neighbour with half-pixel offset keeps the one-to-one copy exact, with no
            // blur at clip edges.
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            Rectangle clip = e.ClipRectangle;

            g.DrawImage(dim, clip, clip, GraphicsUnit.Pixel);

            // Nothing but the dimmed image is drawn until a selection exists.
            if (sel.Width <= 0 || sel.Height <= 0) return;
            Rectangle r = Rectangle.Intersect(sel, clip);
            if (!r.IsEmpty) g.DrawImage(shot, r, r, GraphicsUnit.Pixel);

            using (Pen p = new Pen(Theme.Accent, 2f))
                g.DrawRectangle(p, sel.X, sel.Y, sel.Width - 1, sel.Height - 1);

            // Label sits above the selection, or just inside it at the top screen edge
            string labelText = sel.Width + " x " + sel.Height;
            SizeF ls = g.MeasureString(labelText, LabelFont);
            float lx = sel.X;
            float ly = sel.Y - ls.Height - 4;
            // If the label would go above the top screen edge, for example a selection at y 10
            // with a 19-pixel label giving ly -13, it moves 4 pixels inside the selection instead.
            if (ly < 0) ly = sel.Y + 4;
            using (SolidBrush accent = new SolidBrush(Theme.Accent))
                g.FillRectangle(accent, lx, ly, ls.Width + 6, ls.Height);
            g.DrawString(labelText, LabelFont, Brushes.White, lx + 3, ly);
        }

        private Rectangle LabelArea(Rectangle r) {
            Rectangle area = Rectangle.Inflate(r, 2, 2);
            // The invalidated area must include the label, which is drawn up to about 30 pixels
            // above the selection, or stale labels stay on screen. The fixed 160 by 60 box covers
            // the label at the default font size.
            return Rectangle.Union(area, new Rectangle(r.X - 2, r.Y - 30, 160, 60));
        }

        private void UpdateSelection(Point p) {
            Rectangle old = sel;
            int x = Math.Min(start.X, p.X), y = Math.Min(start.Y, p.Y);
            // The added 1 makes the press point inclusive, so a click without movement is a 1 by 1
            // selection and a drag from 10 to 19 is 10 pixels wide.
            sel = new Rectangle(x, y, Math.Abs(p.X - start.X) + 1, Math.Abs(p.Y - start.Y) + 1);
            // Points outside the client area are clipped off, so Result never goes past the
            // captured bitmap.
            sel.Intersect(ClientRectangle);   // monitors hang off the right/bottom
            // Redrawing the union of the old and new areas clears the area the selection just
            // left.
            Invalidate(Rectangle.Union(LabelArea(old), LabelArea(sel)));
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            // A right click cancels without a result, the same as Escape.
            if (e.Button == MouseButtons.Right) { Close(); return; }
            if (e.Button != MouseButtons.Left) return;
            dragging = true;
            start = e.Location;
            UpdateSelection(e.Location);
        }
        protected override void OnMouseMove(MouseEventArgs e) {
            if (dragging) UpdateSelection(e.Location);
        }
        protected override void OnMouseUp(MouseEventArgs e) {
            if (!dragging || e.Button != MouseButtons.Left) return;
            dragging = false;
            UpdateSelection(e.Location);
            // Anything smaller than 3 by 3 counts as a click, not a selection.
            if (sel.Width >= 3 && sel.Height >= 3) {
                result = sel;
                Close();
            } else {
                Rectangle old = sel;
                sel = Rectangle.Empty;   // a stray click should not open the editor
                Invalidate(LabelArea(old));
            }
        }
        protected override void OnKeyDown(KeyEventArgs e) {
            if (e.KeyCode == Keys.Escape) Close();
        }

        protected override void Dispose(bool disposing) {
            if (disposing) dim.Dispose();
            base.Dispose(disposing);
        }
    }
}
