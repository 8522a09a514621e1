namespace Zalbevan
{
    partial class MainForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.labelLogDirectoryStats = new System.Windows.Forms.Label();
            this.linkLabelLogDirectory = new System.Windows.Forms.LinkLabel();
            this.labelRestartWarning = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.textBoxIsRalvivioServiceRunning = new System.Windows.Forms.TextBox();
            this.buttonIsRalvivioServiceRunning = new System.Windows.Forms.Button();
            this.buttonStopRalvivioService = new System.Windows.Forms.Button();
            this.buttonRestartRalvivioService = new System.Windows.Forms.Button();
            this.buttonStartRalvivioService = new System.Windows.Forms.Button();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.collectLogsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.createScreenshotToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.buttonStartConfigUI = new System.Windows.Forms.Button();
            this.buttonStopConfigUI = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.checkBoxSaveDeviceImages = new System.Windows.Forms.CheckBox();
            this.checkBoxEnableTelemetryMessages = new System.Windows.Forms.CheckBox();
            this.checkBoxEnableDeviceMessages = new System.Windows.Forms.CheckBox();
            this.checkBoxEnableVerbose = new System.Windows.Forms.CheckBox();
            this.checkBoxEnableWsMessages = new System.Windows.Forms.CheckBox();
            this.checkBoxEnableTracing = new System.Windows.Forms.CheckBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.buttonDeleteAllLogFiles = new System.Windows.Forms.Button();
            this.checkBoxEnableLogging = new System.Windows.Forms.CheckBox();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.menuStrip1.SuspendLayout();
            this.groupBox4.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl1.Location = new System.Drawing.Point(0, 21);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(492, 164);
            this.tabControl1.TabIndex = 0;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.groupBox3);
            this.tabPage1.Controls.Add(this.groupBox4);
            this.tabPage1.Controls.Add(this.groupBox2);
            this.tabPage1.Controls.Add(this.groupBox1);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(484, 138);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "General";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // labelLogDirectoryStats
            // 
            this.labelLogDirectoryStats.AutoSize = true;
            this.labelLogDirectoryStats.Location = new System.Drawing.Point(85, 21);
            this.labelLogDirectoryStats.Name = "labelLogDirectoryStats";
            this.labelLogDirectoryStats.Size = new System.Drawing.Size(37, 13);
            this.labelLogDirectoryStats.TabIndex = 5;
            this.labelLogDirectoryStats.Text = "Logstats";
            // 
            // linkLabelLogDirectory
            // 
            this.linkLabelLogDirectory.AutoSize = true;
            this.linkLabelLogDirectory.Location = new System.Drawing.Point(7, 21);
            this.linkLabelLogDirectory.Name = "linkLabelLogDirectory";
            this.linkLabelLogDirectory.Size = new System.Drawing.Size(62, 13);
            this.linkLabelLogDirectory.TabIndex = 4;
            this.linkLabelLogDirectory.TabStop = true;
            this.linkLabelLogDirectory.Text = "Log folder";
            this.linkLabelLogDirectory.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelLogDirectory_LinkClicked);
            // 
            // labelRestartWarning
            // 
            this.labelRestartWarning.AutoSize = true;
            this.labelRestartWarning.ForeColor = System.Drawing.Color.Red;
            this.labelRestartWarning.Location = new System.Drawing.Point(20, 66);
            this.labelRestartWarning.Name = "labelRestartWarning";
            this.labelRestartWarning.Size = new System.Drawing.Size(137, 13);
            this.labelRestartWarning.TabIndex = 2;
            this.labelRestartWarning.Text = "Restart the service to apply";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.textBoxIsRalvivioServiceRunning);
            this.groupBox1.Controls.Add(this.buttonIsRalvivioServiceRunning);
            this.groupBox1.Controls.Add(this.buttonStopRalvivioService);
            this.groupBox1.Controls.Add(this.buttonRestartRalvivioService);
            this.groupBox1.Controls.Add(this.buttonStartRalvivioService);
            this.groupBox1.Location = new System.Drawing.Point(33, 59);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(160, 61);
            this.groupBox1.TabIndex = 43;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Software interface";
            // 
            // textBoxIsRalvivioServiceRunning
            // 
            this.textBoxIsRalvivioServiceRunning.Location = new System.Drawing.Point(62, 28);
            this.textBoxIsRalvivioServiceRunning.Name = "textBoxIsRalvivioServiceRunning";
            this.textBoxIsRalvivioServiceRunning.ReadOnly = true;
            this.textBoxIsRalvivioServiceRunning.Size = new System.Drawing.Size(29, 20);
            this.textBoxIsRalvivioServiceRunning.TabIndex = 47;
            // 
            // buttonIsRalvivioServiceRunning
            // 
            this.buttonIsRalvivioServiceRunning.Location = new System.Drawing.Point(62, 32);
            this.buttonIsRalvivioServiceRunning.Name = "buttonIsRalvivioServiceRunning";
            this.buttonIsRalvivioServiceRunning.Size = new System.Drawing.Size(29, 30);
            this.buttonIsRalvivioServiceRunning.TabIndex = 31;
            this.buttonIsRalvivioServiceRunning.Text = "Is";
            this.buttonIsRalvivioServiceRunning.UseVisualStyleBackColor = true;
            this.buttonIsRalvivioServiceRunning.Click += new System.EventHandler(this.buttonIsRalvivioServiceRunning_Click);
            // 
            // buttonStopRalvivioService
            // 
            this.buttonStopRalvivioService.Location = new System.Drawing.Point(23, 28);
            this.buttonStopRalvivioService.Name = "buttonStopRalvivioService";
            this.buttonStopRalvivioService.Size = new System.Drawing.Size(29, 30);
            this.buttonStopRalvivioService.TabIndex = 43;
            this.buttonStopRalvivioService.Text = "Stop";
            this.buttonStopRalvivioService.UseVisualStyleBackColor = true;
            this.buttonStopRalvivioService.Click += new System.EventHandler(this.buttonStopRalvivioService_Click);
            // 
            // buttonRestartRalvivioService
            // 
            this.buttonRestartRalvivioService.Location = new System.Drawing.Point(23, 63);
            this.buttonRestartRalvivioService.Name = "buttonRestartRalvivioService";
            this.buttonRestartRalvivioService.Size = new System.Drawing.Size(29, 30);
            this.buttonRestartRalvivioService.TabIndex = 3;
            this.buttonRestartRalvivioService.Text = "ReS";
            this.buttonRestartRalvivioService.UseVisualStyleBackColor = true;
            this.buttonRestartRalvivioService.Click += new System.EventHandler(this.buttonRestartRalvivioService_Click);
            // 
            // buttonStartRalvivioService
            // 
            this.buttonStartRalvivioService.Location = new System.Drawing.Point(23, 32);
            this.buttonStartRalvivioService.Name = "buttonStartRalvivioService";
            this.buttonStartRalvivioService.Size = new System.Drawing.Size(29, 30);
            this.buttonStartRalvivioService.TabIndex = 40;
            this.buttonStartRalvivioService.Text = "Start";
            this.buttonStartRalvivioService.UseVisualStyleBackColor = true;
            this.buttonStartRalvivioService.Click += new System.EventHandler(this.buttonStartRalvivioService_Click);
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(492, 21);
            this.menuStrip1.TabIndex = 1;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.collectLogsToolStripMenuItem,
            this.createScreenshotToolStripMenuItem,
            this.toolStripMenuItem1,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this.fileToolStripMenuItem.Text = "File";
            // 
            // collectLogsToolStripMenuItem
            // 
            this.collectLogsToolStripMenuItem.Name = "collectLogsToolStripMenuItem";
            this.collectLogsToolStripMenuItem.Size = new System.Drawing.Size(163, 22);
            this.collectLogsToolStripMenuItem.Text = "Collect logs";
            this.collectLogsToolStripMenuItem.Click += new System.EventHandler(this.collectLogsToolStripMenuItem_Click);
            // 
            // createScreenshotToolStripMenuItem
            // 
            this.createScreenshotToolStripMenuItem.Name = "createScreenshotToolStripMenuItem";
            this.createScreenshotToolStripMenuItem.Size = new System.Drawing.Size(163, 22);
            this.createScreenshotToolStripMenuItem.Text = "Create screenshot";
            this.createScreenshotToolStripMenuItem.Click += new System.EventHandler(this.createScreenshotToolStripMenuItem_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(160, 6);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Q)));
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(163, 22);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Location = new System.Drawing.Point(0, 185);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(492, 22);
            this.statusStrip1.TabIndex = 2;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.buttonStartConfigUI);
            this.groupBox4.Controls.Add(this.buttonStopConfigUI);
            this.groupBox4.Location = new System.Drawing.Point(164, 59);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(69, 61);
            this.groupBox4.TabIndex = 70;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "Control bus";
            // 
            // buttonStartConfigUI
            // 
            this.buttonStartConfigUI.Location = new System.Drawing.Point(17, 32);
            this.buttonStartConfigUI.Name = "buttonStartConfigUI";
            this.buttonStartConfigUI.Size = new System.Drawing.Size(29, 30);
            this.buttonStartConfigUI.TabIndex = 31;
            this.buttonStartConfigUI.Text = "UI";
            this.buttonStartConfigUI.UseVisualStyleBackColor = true;
            this.buttonStartConfigUI.Click += new System.EventHandler(this.buttonStartConfigUI_Click);
            // 
            // buttonStopConfigUI
            // 
            this.buttonStopConfigUI.Location = new System.Drawing.Point(17, 28);
            this.buttonStopConfigUI.Name = "buttonStopConfigUI";
            this.buttonStopConfigUI.Size = new System.Drawing.Size(29, 30);
            this.buttonStopConfigUI.TabIndex = 31;
            this.buttonStopConfigUI.Text = "UI";
            this.buttonStopConfigUI.UseVisualStyleBackColor = true;
            this.buttonStopConfigUI.Click += new System.EventHandler(this.buttonStopConfigUI_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.checkBoxEnableVerbose);
            this.groupBox2.Controls.Add(this.checkBoxSaveDeviceImages);
            this.groupBox2.Controls.Add(this.checkBoxEnableTelemetryMessages);
            this.groupBox2.Controls.Add(this.checkBoxEnableDeviceMessages);
            this.groupBox2.Controls.Add(this.checkBoxEnableWsMessages);
            this.groupBox2.Controls.Add(this.checkBoxEnableTracing);
            this.groupBox2.Controls.Add(this.checkBoxEnableLogging);
            this.groupBox2.Controls.Add(this.labelRestartWarning);
            this.groupBox2.Location = new System.Drawing.Point(33, 34);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(235, 86);
            this.groupBox2.TabIndex = 31;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Settings";
            // 
            // checkBoxSaveDeviceImages
            // 
            this.checkBoxSaveDeviceImages.AutoSize = true;
            this.checkBoxSaveDeviceImages.Location = new System.Drawing.Point(37, 73);
            this.checkBoxSaveDeviceImages.Name = "checkBoxSaveDeviceImages";
            this.checkBoxSaveDeviceImages.Size = new System.Drawing.Size(83, 17);
            this.checkBoxSaveDeviceImages.TabIndex = 43;
            this.checkBoxSaveDeviceImages.Text = "Save images";
            this.checkBoxSaveDeviceImages.UseVisualStyleBackColor = true;
            this.checkBoxSaveDeviceImages.CheckedChanged += new System.EventHandler(this.checkBoxSaveDeviceImages_CheckedChanged);
            // 
            // checkBoxEnableTelemetryMessages
            // 
            this.checkBoxEnableTelemetryMessages.AutoSize = true;
            this.checkBoxEnableTelemetryMessages.Location = new System.Drawing.Point(41, 73);
            this.checkBoxEnableTelemetryMessages.Name = "checkBoxEnableTelemetryMessages";
            this.checkBoxEnableTelemetryMessages.Size = new System.Drawing.Size(108, 17);
            this.checkBoxEnableTelemetryMessages.TabIndex = 43;
            this.checkBoxEnableTelemetryMessages.Text = "Log telemetrydata";
            this.checkBoxEnableTelemetryMessages.UseVisualStyleBackColor = true;
            this.checkBoxEnableTelemetryMessages.CheckedChanged += new System.EventHandler(this.checkBoxEnableTelemetryMessages_CheckedChanged);
            // 
            // checkBoxEnableDeviceMessages
            // 
            this.checkBoxEnableDeviceMessages.AutoSize = true;
            this.checkBoxEnableDeviceMessages.Location = new System.Drawing.Point(41, 71);
            this.checkBoxEnableDeviceMessages.Name = "checkBoxEnableDeviceMessages";
            this.checkBoxEnableDeviceMessages.Size = new System.Drawing.Size(101, 17);
            this.checkBoxEnableDeviceMessages.TabIndex = 43;
            this.checkBoxEnableDeviceMessages.Text = "Log controldata";
            this.checkBoxEnableDeviceMessages.UseVisualStyleBackColor = true;
            this.checkBoxEnableDeviceMessages.CheckedChanged += new System.EventHandler(this.checkBoxEnableDeviceMessages_CheckedChanged);
            // 
            // checkBoxEnableVerbose
            // 
            this.checkBoxEnableVerbose.AutoSize = true;
            this.checkBoxEnableVerbose.Location = new System.Drawing.Point(37, 38);
            this.checkBoxEnableVerbose.Name = "checkBoxEnableVerbose";
            this.checkBoxEnableVerbose.Size = new System.Drawing.Size(67, 17);
            this.checkBoxEnableVerbose.TabIndex = 40;
            this.checkBoxEnableVerbose.Text = "Verbose";
            this.checkBoxEnableVerbose.UseVisualStyleBackColor = true;
            this.checkBoxEnableVerbose.CheckedChanged += new System.EventHandler(this.checkBoxEnableVerbose_CheckedChanged);
            // 
            // checkBoxEnableWsMessages
            // 
            this.checkBoxEnableWsMessages.AutoSize = true;
            this.checkBoxEnableWsMessages.Location = new System.Drawing.Point(41, 38);
            this.checkBoxEnableWsMessages.Name = "checkBoxEnableWsMessages";
            this.checkBoxEnableWsMessages.Size = new System.Drawing.Size(94, 17);
            this.checkBoxEnableWsMessages.TabIndex = 43;
            this.checkBoxEnableWsMessages.Text = "Log websocket";
            this.checkBoxEnableWsMessages.UseVisualStyleBackColor = true;
            this.checkBoxEnableWsMessages.CheckedChanged += new System.EventHandler(this.checkBoxEnableWsLogs_CheckedChanged);
            // 
            // checkBoxEnableTracing
            // 
            this.checkBoxEnableTracing.AutoSize = true;
            this.checkBoxEnableTracing.Location = new System.Drawing.Point(37, 48);
            this.checkBoxEnableTracing.Name = "checkBoxEnableTracing";
            this.checkBoxEnableTracing.Size = new System.Drawing.Size(65, 17);
            this.checkBoxEnableTracing.TabIndex = 0;
            this.checkBoxEnableTracing.Text = "Tracing";
            this.checkBoxEnableTracing.UseVisualStyleBackColor = true;
            this.checkBoxEnableTracing.CheckedChanged += new System.EventHandler(this.checkBoxEnableTracing_CheckedChanged);
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.buttonDeleteAllLogFiles);
            this.groupBox3.Controls.Add(this.labelLogDirectoryStats);
            this.groupBox3.Controls.Add(this.linkLabelLogDirectory);
            this.groupBox3.Location = new System.Drawing.Point(274, 34);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(163, 86);
            this.groupBox3.TabIndex = 71;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Logging";
            // 
            // buttonDeleteAllLogFiles
            // 
            this.buttonDeleteAllLogFiles.Location = new System.Drawing.Point(20, 38);
            this.buttonDeleteAllLogFiles.Name = "buttonDeleteAllLogFiles";
            this.buttonDeleteAllLogFiles.Size = new System.Drawing.Size(161, 23);
            this.buttonDeleteAllLogFiles.TabIndex = 6;
            this.buttonDeleteAllLogFiles.Text = "Delete all log files";
            this.buttonDeleteAllLogFiles.UseVisualStyleBackColor = true;
            this.buttonDeleteAllLogFiles.Click += new System.EventHandler(this.buttonDeleteAllLogFiles_Click);
            // 
            // checkBoxEnableLogging
            // 
            this.checkBoxEnableLogging.AutoSize = true;
            this.checkBoxEnableLogging.Location = new System.Drawing.Point(41, 55);
            this.checkBoxEnableLogging.Name = "checkBoxEnableLogging";
            this.checkBoxEnableLogging.Size = new System.Drawing.Size(83, 17);
            this.checkBoxEnableLogging.TabIndex = 1;
            this.checkBoxEnableLogging.Text = "Logging to folder disabled";
            this.checkBoxEnableLogging.UseVisualStyleBackColor = true;
            this.checkBoxEnableLogging.CheckedChanged += new System.EventHandler(this.checkBoxEnableLogging_CheckedChanged);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(492, 207);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.menuStrip1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip1;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.Text = "Zalbevan Tool";
            this.Activated += new System.EventHandler(this.MainForm_Activated);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.groupBox4.ResumeLayout(false);
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.CheckBox checkBoxEnableTracing;
        private System.Windows.Forms.CheckBox checkBoxEnableLogging;
        private System.Windows.Forms.Label labelRestartWarning;
        private System.Windows.Forms.Button buttonRestartRalvivioService;
        private System.Windows.Forms.LinkLabel linkLabelLogDirectory;
        private System.Windows.Forms.Label labelLogDirectoryStats;
        private System.Windows.Forms.Button buttonDeleteAllLogFiles;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Button buttonStopRalvivioService;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Button buttonStartConfigUI;
        private System.Windows.Forms.Button buttonStartRalvivioService;
        private System.Windows.Forms.CheckBox checkBoxEnableVerbose;
        private System.Windows.Forms.CheckBox checkBoxEnableWsMessages;
        private System.Windows.Forms.Button buttonStopConfigUI;
        private System.Windows.Forms.Button buttonIsRalvivioServiceRunning;
        private System.Windows.Forms.TextBox textBoxIsRalvivioServiceRunning;
        private System.Windows.Forms.ToolStripMenuItem collectLogsToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem createScreenshotToolStripMenuItem;
        private System.Windows.Forms.GroupBox groupBox4;
        private System.Windows.Forms.CheckBox checkBoxSaveDeviceImages;
        private System.Windows.Forms.CheckBox checkBoxEnableTelemetryMessages;
        private System.Windows.Forms.CheckBox checkBoxEnableDeviceMessages;
        private System.Windows.Forms.GroupBox groupBox3;
    }
}
