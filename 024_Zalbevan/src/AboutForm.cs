using System;
using System.Drawing;
using System.Windows.Forms;

namespace Zalbevan
{
    /// <summary>
    /// Shows the product name and the running version.
    /// </summary>
    public class AboutForm : Form
    {
        public AboutForm(Version version)
        {
            this.Text = "About Zalbevan";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(320, 120);

            var label = new Label { Text = $"Zalbevan\nVersion {version}", Location = new Point(20, 20), Size = new Size(280, 40) };
            var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(225, 80) };
            this.Controls.Add(label);
            this.Controls.Add(okButton);
            this.AcceptButton = okButton;
        }
    }
}
