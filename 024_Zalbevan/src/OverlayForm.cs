using System;
using System.Drawing;
using System.Windows.Forms;

namespace Zalbevan
{
    /// <summary>
    /// A borderless top-most window that shows a short text over the screen for a moment.
    /// </summary>
    public class OverlayForm : Form
    {
        private const int ShowMilliseconds = 2000;

        private readonly Label _label = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White, Font = new Font(FontFamily.GenericSansSerif, 20) };
        private readonly Timer _timer = new Timer { Interval = ShowMilliseconds };

        public OverlayForm()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.BackColor = Color.Black;
            this.Opacity = 0.8;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Size = new Size(600, 100);
            this.Controls.Add(_label);
            _timer.Tick += (s, e) =>
            {
                _timer.Stop();
                this.Hide();
            };

            // The window handle is made on the thread that creates the form, so ShowText can be
            // called from any thread.
            this.CreateHandle();
        }

        public void ShowText(string text)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke((Action<string>)this.ShowText, text);
                return;
            }

            _label.Text = text;
            this.Show();
            _timer.Stop();
            _timer.Start();
        }
    }
}
