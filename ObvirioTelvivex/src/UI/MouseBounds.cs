using System;
using System.Windows.Forms;

namespace Obvirio.Telvivex.UI
{
    /// <summary>
    /// Tells when the mouse enters or leaves a control's screen area, by polling every 50 ms.
    /// With includeChildren the control's own bounds count, whatever child is under the mouse;
    /// otherwise only the control's visible area not covered by children.
    /// </summary>
    class MouseBounds : IDisposable
    {
        readonly Control control;
        readonly bool includeChildren;
        readonly Timer timer = new Timer { Interval = 50 };

        public event EventHandler MouseBoundsChanged;
        public bool MouseInBounds { get; private set; }

        public MouseBounds(Control control, bool includeChildren)
        {
            this.control = control;
            this.includeChildren = includeChildren;
            timer.Tick += timer_Tick;
            timer.Start();
        }

        void timer_Tick(object sender, EventArgs e)
        {
            if (control.IsDisposed || !control.IsHandleCreated || !control.Visible)
                return;
            var pos = Control.MousePosition;
            bool inside = control.RectangleToScreen(control.ClientRectangle).Contains(pos);
            if (inside && !includeChildren)
                inside = control.GetChildAtPoint(control.PointToClient(pos)) == null;
            if (inside != MouseInBounds)
            {
                MouseInBounds = inside;
                if (MouseBoundsChanged != null)
                    MouseBoundsChanged(this, EventArgs.Empty);
            }
        }

        public void Dispose()
        {
            timer.Stop();
            timer.Dispose();
        }
    }
}
