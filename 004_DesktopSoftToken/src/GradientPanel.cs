/*
 * A panel that fills its background with a vertical gradient from StartColor at the top to
 * EndColor at the bottom. It is double-buffered, and setting either colour invalidates it so it
 * repaints.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DesktopSoftToken
{
    /// <summary>
    /// A panel painting a vertical gradient from StartColor to EndColor.
    /// </summary>
    public class GradientPanel : Panel
    {
        private Color startColor;
        private Color endColor;

        /// <summary>
        /// Adding itself to the form's component container makes it disposed along with the form's
        /// components.
        /// </summary>
        public GradientPanel(IContainer container)
        {
            container.Add(this);
            this.DoubleBuffered = true;
        }

        public Color StartColor
        {
            get { return startColor; }
            set { startColor = value; Invalidate(); }
        }

        public Color EndColor
        {
            get { return endColor; }
            set { endColor = value; Invalidate(); }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // LinearGradientBrush throws on an empty rectangle, so a minimised or collapsed panel
            // paints nothing.
            if (ClientRectangle.Width == 0 || ClientRectangle.Height == 0)
                return;
            using (LinearGradientBrush brush = new LinearGradientBrush(ClientRectangle, startColor, endColor, LinearGradientMode.Vertical))
            {
                e.Graphics.FillRectangle(brush, ClientRectangle);
            }
        }
    }
}
