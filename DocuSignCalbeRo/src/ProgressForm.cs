/*
 * Shows a fixed, always-on-top dialog whose bar follows the Progress property and whose Cancel
 * button raises UploadCancelled. The form keeps no cancel state of its own, so stopping the upload
 * is left entirely to the subscriber.
 */
using System;

namespace DocuSign.CalbeRo
{
    /// <summary>
    /// Shows the progress of an upload and lets the user cancel it. Form1 shows and hides the same
    /// instance for every upload, so it has no control box that could close it.
    /// </summary>
    public class ProgressForm : System.Windows.Forms.Form
    {
        public event UploadCancelledDelegate UploadCancelled;

        public ProgressForm()
        {
            InitializeComponent();
        }

        public int Progress
        {
            get { return this.progressBar1.Value; }
            // ProgressBar.Value throws ArgumentOutOfRangeException outside Minimum to Maximum,
            // which stay at 0 to 100 here, so callers must pass a percentage.
            set { this.progressBar1.Value = value; }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            if (UploadCancelled != null)
            {
                UploadCancelled();
            }
        }

        #region Windows Form Designer generated code
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lblUploading;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Button btnCancel;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblUploading = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblUploading
            // 
            this.lblUploading.AutoSize = true;
            this.lblUploading.Location = new System.Drawing.Point(12, 9);
            this.lblUploading.Name = "lblUploading";
            this.lblUploading.Size = new System.Drawing.Size(112, 13);
            this.lblUploading.TabIndex = 0;
            this.lblUploading.Text = "Uploading document...";
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(12, 28);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(268, 20);
            this.progressBar1.TabIndex = 1;
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(205, 56);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // ProgressForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(292, 100);
            this.ControlBox = false;
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.lblUploading);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "ProgressForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Upload";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
