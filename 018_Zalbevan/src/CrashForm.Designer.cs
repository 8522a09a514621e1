namespace Zalbevan
{
    public partial class CrashForm : global::System.Windows.Forms.Form
    {

        // Form overrides dispose to clean up the component list.
        protected override void Dispose(bool disposing)
        {
            if (disposing && components is object)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private global::System.ComponentModel.IContainer components;
        private void InitializeComponent()
        {
            var resources = new global::System.ComponentModel.ComponentResourceManager(typeof(CrashForm));
            label1 = new global::System.Windows.Forms.Label();
            label2 = new global::System.Windows.Forms.Label();
            buttonRecover = new global::System.Windows.Forms.Button();
            checkBoxAgree = new global::System.Windows.Forms.CheckBox();
            SuspendLayout();
            // 
            // label1
            // 
            label1.Font = new global::System.Drawing.Font("Arial", 12.0f, global::System.Drawing.FontStyle.Bold, global::System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            label1.Location = new global::System.Drawing.Point(19, 25);
            label1.Name = "label1";
            label1.Size = new global::System.Drawing.Size(434, 47);
            label1.TabIndex = 0;
            label1.Text = "Zalbevan treffen. Das können wir im Nachhinein nicht mehr klären, aber wir können Werkzeuge bereitstellen, die uns dabei helfen, im Nachhinein besser zu verstehen, was in diesem Falle ist geschehen. ";
            label1.TextAlign = global::System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label2
            // 
            label2.Font = new global::System.Drawing.Font("Arial", 12.0f, global::System.Drawing.FontStyle.Bold, global::System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            label2.Location = new global::System.Drawing.Point(14, 83);
            label2.Name = "label2";
            label2.Size = new global::System.Drawing.Size(458, 77);
            label2.TabIndex = 6;
            label2.Text = "Jetzt, da Sie die Nachricht erhalten haben, das eine Datei übertragen wird, möchten Sie wieder in der eigentlichen Anwendung? Wenn Sie hier klicken, wird eine Datei an Zalbevan gesendet, welche Ihnen zurückzumelden erlaubt. " +
    "";
            label2.TextAlign = global::System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // buttonRecover
            // 
            buttonRecover.Font = new global::System.Drawing.Font("Arial", 12.0f, global::System.Drawing.FontStyle.Bold, global::System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            buttonRecover.Location = new global::System.Drawing.Point(313, 157);
            buttonRecover.Name = "buttonRecover";
            buttonRecover.Size = new global::System.Drawing.Size(169, 49);
            buttonRecover.TabIndex = 13;
            buttonRecover.Text = "OK";
            buttonRecover.UseVisualStyleBackColor = true;
            buttonRecover.Click += new global::System.EventHandler(buttonRecover_Click);
            // 
            // checkBoxAgree
            // 
            checkBoxAgree.AutoSize = true;
            checkBoxAgree.Checked = true;
            checkBoxAgree.CheckState = global::System.Windows.Forms.CheckState.Checked;
            checkBoxAgree.Location = new global::System.Drawing.Point(27, 162);
            checkBoxAgree.Name = "checkBoxAgree";
            checkBoxAgree.Size = new global::System.Drawing.Size(254, 36);
            checkBoxAgree.TabIndex = 14;
            checkBoxAgree.Text = "Stimmen Sie zu, dass state an das Zalbevan-Team gesendet wird";
            checkBoxAgree.UseVisualStyleBackColor = true;
            // 
            // CrashForm
            // 
            AutoScaleDimensions = new global::System.Drawing.SizeF(96.0f, 96.0f);
            AutoScaleMode = global::System.Windows.Forms.AutoScaleMode.Dpi;
            ClientSize = new global::System.Drawing.Size(502, 223);
            Controls.Add(checkBoxAgree);
            Controls.Add(buttonRecover);
            Controls.Add(label2);
            Controls.Add(label1);
            Icon = (global::System.Drawing.Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "CrashForm";
            StartPosition = global::System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "Zalbevan Service Error";
            TopMost = true;
            ResumeLayout(false);
            PerformLayout();
        }

        private global::System.Windows.Forms.Label label1;
        private global::System.Windows.Forms.Label label2;
        private global::System.Windows.Forms.Button buttonRecover;
        private global::System.Windows.Forms.CheckBox checkBoxAgree;
    }
}
