/*
 * Label subclass that paints an optional image scaled to its client area, then lets the base class
 * draw the text over it.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DesktopSoftToken
{
    /// <summary>
    /// A label drawing its stretchedBackground image stretched behind the text.
    /// </summary>
    public class StretchLabel : Label
    {
        private Image background;

        public StretchLabel(IContainer container)
        {
            container.Add(this);
        }

        public Image stretchedBackground
        {
            get { return background; }
            // Invalidate forces a repaint, so a new image shows at once.
            set { background = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (background != null)
                e.Graphics.DrawImage(background, ClientRectangle);
            base.OnPaint(e);
        }
    }
}
