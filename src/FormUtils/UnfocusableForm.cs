/*
 * Two borderless WinForms base windows whose extended styles are set in CreateParams:
 * TransparentForm is layered and paints a transparent background, and UnfocusableForm adds the
 * no-activate style so that clicking it leaves focus elsewhere.
 */
using System.Windows.Forms;
using System.Drawing;

namespace FormUtils
{
    class UnfocusableForm : TransparentForm
    {

        protected override CreateParams CreateParams
        {
            get
            {
                const int WS_EX_NOACTIVATE = 0x08000000;
                CreateParams p = base.CreateParams;
                // base.CreateParams already carries the layered bit from TransparentForm, and the
                // OR keeps it.
                p.ExStyle = p.ExStyle | WS_EX_NOACTIVATE;
                return p;
            }
        }

    }

    public class TransparentForm : Form
    {

        public TransparentForm()
            : base()
        {
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
        }

        protected override CreateParams CreateParams
        {
            get
            {
                const int WS_EX_LAYERED = 0x00080000;
                CreateParams cp = base.CreateParams;
                cp.ExStyle = cp.ExStyle | WS_EX_LAYERED;
                return cp;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // base.OnPaint is not called, so Paint event handlers are not raised.
            e.Graphics.Clear(System.Drawing.Color.Transparent);
        }
    }
}
