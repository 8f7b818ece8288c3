using System.Windows.Forms;
using System.Drawing;

namespace IBM.ECM.EditClient.Core
{
    public class NewProgressBar : ProgressBar
    {
        public NewProgressBar()
        {
            // UserPaint makes the control call OnPaint below instead of drawing the native bar.
            this.SetStyle(ControlStyles.UserPaint, true);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle rec = ClientRectangle;

            // Bar width scales the control's width by Value/Maximum, minus a 2px inset on each side;
            // e.g. width 200, Value 50, Maximum 100 gives 96.
            rec.Width = (int)(rec.Width * ((double)Value / Maximum)) - 4;
            if (ProgressBarRenderer.IsSupported)
                ProgressBarRenderer.DrawHorizontalBar(e.Graphics, ClientRectangle);
            rec.Height = rec.Height - 4;
            using (SolidBrush solidBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(0, 255, 255)))
                e.Graphics.FillRectangle(solidBrush, 2, 2, rec.Width, rec.Height);
        }
    }
}
