/*
 * Drives the crash dialog's OK button: if the consent box, ticked by default, stays checked, it
 * zips the logs with system information and passes the result to WindowsExplorer.SelectFile, then
 * calls LoupeTool.StartZalbevan and closes the dialog.
 */
using System;
using System.Windows.Forms;
using EvteFen;

namespace Zalbevan
{
    public partial class CrashForm : Form
    {
        public CrashForm() => this.InitializeComponent();

        private void buttonRecover_Click(object sender, EventArgs e)
        {
            if (this.checkBoxAgree.Checked)
            {
                CrashForm.PackLogFiles(true);
            }

            // Restart Zalbevan Service
            LoupeTool.StartZalbevan();

            this.Close();
        }

        public static void PackLogFiles(Boolean includeSystemInformation)
        {
            // Any exception from zipping or selecting is only traced as a warning, so the button
            // handler still goes on to StartZalbevan and Close.
            try
            {
                WindowsExplorer.SelectFile(new LogFileCollector().CreateZipFile(includeSystemInformation, Helpers.IsInternalVersion));
            }
            catch (Exception e)
            {
                Tracer.Warning("Crash report failed.", e);
            }
        }
    }
}
