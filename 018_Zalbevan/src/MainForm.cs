/*
 * Runs a small settings and control window: each check box mirrors an option stored as a marker
 * file, read on Load and written back whenever the box changes. A stats label sums up the log
 * folder and is recomputed on every activation and after every option read. The service buttons
 * call static helpers and then re-read all options, so the form shows whatever those helpers left
 * on disk.
 */
namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Windows.Forms;
    

    using static Zalbevan.LoupeTool;

    public partial class MainForm : Form
    {
        /// <summary>
        /// Resolved once in the constructor; the link label, the stats label and the delete button
        /// all use this folder.
        /// </summary>
        private readonly String _logDirectory;
        private readonly String _wsDirectory;

        /// <summary>
        /// These hold the option values as last read by ReadFileOptions; changing a check box does
        /// not update them.
        /// </summary>
        private Boolean _tracingEnabled;
        private Boolean _loggingEnabled;
        private Boolean _verboseEnabled;
        private Boolean _wslogsEnabled;

        public MainForm()
        {
            this.InitializeComponent();

            this._logDirectory = Tracer.GetLogFileDirectory();
            this._wsDirectory = Path.Combine(this._logDirectory, "WS");
        }

        /// <summary>
        /// Load fires once before the form is first shown, so the check boxes start from the files
        /// on disk.
        /// </summary>
        private void MainForm_Load(Object sender, EventArgs e)
        {
            this.ReadFileOptions();
        }

        /// <summary>
        /// Activated fires each time the window regains focus, so the stats catch up with files
        /// written or deleted while it was in the background.
        /// </summary>
        private void MainForm_Activated(Object sender, EventArgs e)
        {
            this.RefreshStats();
        }

        private void collectLogsToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            CrashForm.PackLogFiles(false);
        }

        private void createScreenshotToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            new LogFileCollector().SaveScreenshot();
        }

        private void exitToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            this.Close();
        }

        private void RefreshStats()
        {
            // Local functions

            void DirectoryStats(String directoryPath, Label label)
            {
                if (!Directory.Exists(directoryPath))
                {
                    label.Text = "No logs";
                    return;
                }

                // A float accumulator keeps the division fractional; past about 16 MB the sum is
                // no longer exact to the byte, which the two-decimal display hides.
                var length = 0f;
                var count = 0;

                foreach (var fileInfo in new DirectoryInfo(directoryPath).GetFiles())
                {
                    length += fileInfo.Length;
                    count += 1;
                }

                const Int32 MB = 1024 * 1024;

                length /= MB;

                label.Text = $"{length:0.00}MB / {count} files";
            }

            // Refresh stats
            DirectoryStats(this._logDirectory, this.labelLogDirectoryStats);
        }

        /// <summary>
        /// Setting Checked raises CheckedChanged only when the value differs, and that handler then
        /// writes the same state back through SetFileOption, so reading never flips an option.
        /// </summary>
        private void ReadFileOptions()
        {
            this.checkBoxEnableTracing.Checked = this._tracingEnabled = this.GetFileOption("tracing");
            this.checkBoxEnableLogging.Checked = this._loggingEnabled = this.GetFileOption("logging");
            this.checkBoxEnableVerbose.Checked = this._verboseEnabled = this.GetFileOption("verbose");
            this.checkBoxEnableWsMessages.Checked = this._wslogsEnabled = this.GetFileOption("wslogs");
            // These three options are shown in check boxes but not kept in fields.
            this.checkBoxEnableDeviceMessages.Checked = this.GetFileOption("devicemessages");
            this.checkBoxEnableTelemetryMessages.Checked = this.GetFileOption("telemetrymessages");
            this.checkBoxSaveDeviceImages.Checked = this.GetFileOption("imagesavedevicerandom");

            this.RefreshStats();
        }

        private void checkBoxEnableTracing_CheckedChanged(Object sender, EventArgs e)
        {
            this.SetFileOption("tracing", this.checkBoxEnableTracing.Checked);
        }

        private void checkBoxEnableLogging_CheckedChanged(Object sender, EventArgs e)
        {
            this.SetFileOption("logging", this.checkBoxEnableLogging.Checked);
        }

        private void checkBoxEnableVerbose_CheckedChanged(Object sender, EventArgs e)
        {
            this.SetFileOption("verbose", this.checkBoxEnableVerbose.Checked);
        }

        private void checkBoxEnableWsLogs_CheckedChanged(Object sender, EventArgs e)
        {
            this.SetFileOption("wslogs", this.checkBoxEnableWsMessages.Checked);
        }

        private void checkBoxEnableDeviceMessages_CheckedChanged(Object sender, EventArgs e)
        {
            this.SetFileOption("devicemessages", this.checkBoxEnableDeviceMessages.Checked);
        }

        private void checkBoxEnableTelemetryMessages_CheckedChanged(Object sender, EventArgs e)
        {
            this.SetFileOption("telemetrymessages", this.checkBoxEnableTelemetryMessages.Checked);
        }

        private void checkBoxSaveDeviceImages_CheckedChanged(Object sender, EventArgs e)
        {
            this.SetFileOption("imagesavedevicerandom", this.checkBoxSaveDeviceImages.Checked);
        }

        private String GetFileOptionPath(String fileOption)
        {
            // Each option is an empty marker file in the shared application data folder, e.g.
            // "verbose" maps to Zalbevan\CoreConfiguration$verbose. The file's name carries the
            // whole setting, and its contents are never read.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zalbevan", "CoreConfiguration$" + fileOption);
        }

        private Boolean GetFileOption(String fileOption)
        {
            // An option is on exactly when its marker file exists. A missing Zalbevan folder reads
            // as off rather than failing.
            return File.Exists(this.GetFileOptionPath(fileOption));
        }

        /// <summary>
        /// Creates the marker file to turn an option on and deletes it to turn it off. Any failure
        /// is only traced, and the check box is not reset here, so it can differ from disk until
        /// the next ReadFileOptions.
        /// </summary>
        private void SetFileOption(String fileOption, Boolean enable)
        {
            try
            {
                var path = this.GetFileOptionPath(fileOption);
                
                if (enable)
                {
                    IoHelpers.CreateEmptyFile(path);
                }
                else
                {
                    IoHelpers.DeleteFile(path);
                }
            }
            catch (Exception ex)
            {
                Tracer.Trace(ex, $"SetFileOption({fileOption})");
            }
        }

        private void linkLabelLogDirectory_LinkClicked(Object sender, LinkLabelLinkClickedEventArgs e)
        {
            this.OpenDirectory(this._logDirectory);
        }

        private void OpenDirectory(String directoryPath)
        {
            try
            {
                // Any exception, such as one for a missing folder, is only traced, so the user
                // sees nothing happen.
                System.Diagnostics.Process.Start(directoryPath);
            }
            catch (Exception ex)
            {
                Tracer.Trace(ex, $"OpenDirectory({directoryPath})");
            }
        }

        /// <summary>
        /// The stats label is not updated here; it changes on the next activation or option read.
        /// </summary>
        private void buttonDeleteAllLogFiles_Click(Object sender, EventArgs e)
        {
            IoHelpers.ClearDirectory(this._logDirectory);
        }

        /// <summary>
        /// Each service button re-reads the options afterwards, so the check boxes and stats match
        /// whatever the call left on disk.
        /// </summary>
        private void buttonStartRalvivioService_Click(Object sender, EventArgs e)
        {
            StartZalbevan();
            this.ReadFileOptions();
        }

        private void buttonStopRalvivioService_Click(Object sender, EventArgs e)
        {
            ExitZalbevan();
            this.ReadFileOptions();
        }

        private void buttonRestartRalvivioService_Click(Object sender, EventArgs e)
        {
            RestartZalbevan();
            this.ReadFileOptions();
        }

        private void buttonIsRalvivioServiceRunning_Click(Object sender, EventArgs e)
        {
            // Shows the Boolean as "True" or "False" in the read-only box, which changes only when
            // this button is clicked.
            this.textBoxIsRalvivioServiceRunning.Text = IsZalbevanRunning().ToString();
        }

        private void buttonStartConfigUI_Click(Object sender, EventArgs e)
        {
            ControlBusClient.OpenConfigurationWindow();
        }

        private void buttonStopConfigUI_Click(Object sender, EventArgs e)
        {
            ControlBusClient.CloseConfigurationWindow();
        }
    }
}
