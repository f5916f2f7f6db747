using System.Drawing;
using System.Windows.Forms;

namespace Cappy {
    // A toolbar button with an icon and its text. Primary marks the main action in the accent
    // colour; muted is for the secondary ones (undo, redo, cancel).
    class IconButton : ToolStripButton {
        public IconButton(string text, string icon, float dpi, bool primary = false, bool muted = false) : base(text) {
            Color color = primary ? Theme.Accent : muted ? Theme.TextMuted : Theme.Text;
            ForeColor = color;
            if (primary) Font = Theme.UiFont(9.5f, FontStyle.Bold);
            // The icons are placeholders, so the text always stays visible beside them.
            if (icon != null) {
                Image = Icons.Render(icon, color, (int)(16 * dpi));
                DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
            } else {
                DisplayStyle = ToolStripItemDisplayStyle.Text;
            }
            Padding = new Padding((int)(4 * dpi), (int)(2 * dpi), (int)(4 * dpi), (int)(2 * dpi));
        }
    }
}
