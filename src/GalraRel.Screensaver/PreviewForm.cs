using System;
using System.Drawing;
using System.Windows.Forms;
using GalraRel.Screensaver.Utils;

namespace GalraRel.Screensaver
{
    /// <summary>
    /// The screensaver's preview (/p &lt;handle&gt;): a form built in code that makes itself a child
    /// of the preview window it is given, fills that window's client area with a plain picture of
    /// the screensaver, and closes once that window has gone away.
    /// </summary>
    public class PreviewForm : Form
    {
        /// <summary>
        /// The preview window to live in, e.g. the small monitor of the display settings.
        /// </summary>
        private readonly IntPtr previewHandle;

        /// <summary>
        /// Checks once a second whether the preview window still exists.
        /// </summary>
        private readonly Timer parentTimer;

        public PreviewForm(IntPtr previewHandle)
        {
            this.previewHandle = previewHandle;

            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // The screensaver's default dark background colour, #FF9C142F.
            BackColor = Color.FromArgb(0xFF, 0x9C, 0x14, 0x2F);

            Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.White,
                Font = new Font(FontFamily.GenericSansSerif, 8f, FontStyle.Bold),
                Text = "GalraRel Screensaver"
            });

            parentTimer = new Timer { Interval = 1000 };
            parentTimer.Tick += parentTimer_Tick;
            Load += PreviewForm_Load;
        }

        private void PreviewForm_Load(object sender, EventArgs e)
        {
            // Become a child window of the preview window, then cover its client area.
            NativeMethods.SetParent(Handle, previewHandle);
            NativeMethods.SetWindowLong(Handle, NativeMethods.GWL_STYLE,
                NativeMethods.GetWindowLong(Handle, NativeMethods.GWL_STYLE) | NativeMethods.WS_CHILD);

            NativeMethods.RECT rect;
            NativeMethods.GetClientRect(previewHandle, out rect);
            Location = new Point(0, 0);
            Size = new Size(rect.Right - rect.Left, rect.Bottom - rect.Top);

            parentTimer.Start();
        }

        private void parentTimer_Tick(object sender, EventArgs e)
        {
            // The preview window is gone when the user closes the dialog or picks another
            // screensaver; closing lets App end the program.
            if (!NativeMethods.IsWindow(previewHandle))
            {
                parentTimer.Stop();
                Close();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                parentTimer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
