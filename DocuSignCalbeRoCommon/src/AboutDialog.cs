#region

using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Practices.EnterpriseLibrary.ExceptionHandling;
using DocuSign.CalbeRo.Common.Properties;

#endregion

namespace DocuSign.CalbeRo.Common
{
    /// <summary>
    /// Displays client version and copyright.
    /// </summary>
    public class AboutDialog : Form
    {
        private System.ComponentModel.IContainer components;
        private PictureBox logoPictureBox;
        private Label labelProductName;
        private Button btnOK;
        private Panel panel1;
        private Button btnTechSupport;
        private Button btnLicense;
        private Label lblWarning;
        private TextBox txtVersion;
        private Label label3;
        private Label label2;
        private Label label1;
        private Label labelCopyright;
        private TextBox txtMode;

        protected override void Dispose(bool disposing)
        {
            // The null check matters because Dispose can run when no component container was ever
            // assigned.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout is suspended while positions and sizes are set and resumed at the end. btnOK is
        /// both AcceptButton and CancelButton, so Enter and Esc both map to it.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(AboutDialog));
            logoPictureBox = new PictureBox();
            labelProductName = new Label();
            btnOK = new Button();
            panel1 = new Panel();
            btnTechSupport = new Button();
            btnLicense = new Button();
            lblWarning = new Label();
            txtVersion = new TextBox();
            label3 = new Label();
            label2 = new Label();
            label1 = new Label();
            labelCopyright = new Label();
            txtMode = new TextBox();
            ((ISupportInitialize)logoPictureBox).BeginInit();
            SuspendLayout();
            // 
            // logoPictureBox
            // 
            logoPictureBox.BackColor = Color.White;
            logoPictureBox.BorderStyle = BorderStyle.FixedSingle;
            logoPictureBox.ErrorImage = null;
            logoPictureBox.Image = Resources.DocuSignLogo;
            logoPictureBox.Location = new Point(11, 12);
            logoPictureBox.Name = "logoPictureBox";
            logoPictureBox.Size = new Size(172, 112);
            logoPictureBox.SizeMode = PictureBoxSizeMode.CenterImage;
            logoPictureBox.TabIndex = 12;
            logoPictureBox.TabStop = false;
            // 
            // labelProductName
            // 
            labelProductName.AutoSize = true;
            labelProductName.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            labelProductName.Location = new Point(192, 19);
            labelProductName.Margin = new Padding(6, 0, 3, 0);
            labelProductName.MaximumSize = new Size(0, 17);
            labelProductName.Name = "labelProductName";
            labelProductName.Size = new Size(87, 13);
            labelProductName.TabIndex = 20;
            labelProductName.Text = "Product Name";
            labelProductName.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // btnOK
            // 
            btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnOK.DialogResult = DialogResult.Cancel;
            btnOK.Location = new Point(330, 158);
            btnOK.Name = "btnOK";
            btnOK.Size = new Size(128, 23);
            btnOK.TabIndex = 25;
            btnOK.Text = "OK";
            btnOK.UseVisualStyleBackColor = true;
            btnOK.Click += btnOK_Click;
            // 
            // panel1
            // 
            panel1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            panel1.BorderStyle = BorderStyle.FixedSingle;
            panel1.Location = new Point(10, 135);
            panel1.Name = "panel1";
            panel1.Size = new Size(446, 1);
            panel1.TabIndex = 26;
            // 
            // btnTechSupport
            // 
            btnTechSupport.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnTechSupport.Location = new Point(330, 187);
            btnTechSupport.Name = "btnTechSupport";
            btnTechSupport.Size = new Size(128, 23);
            btnTechSupport.TabIndex = 27;
            btnTechSupport.Text = "Tech Support";
            btnTechSupport.UseVisualStyleBackColor = true;
            btnTechSupport.Click += btnTechSupport_Click;
            // 
            // btnLicense
            // 
            btnLicense.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnLicense.Location = new Point(330, 216);
            btnLicense.Name = "btnLicense";
            btnLicense.Size = new Size(128, 23);
            btnLicense.TabIndex = 28;
            btnLicense.Text = "License Agreement";
            btnLicense.UseVisualStyleBackColor = true;
            btnLicense.Click += btnLicense_Click;
            // 
            // lblWarning
            // 
            lblWarning.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lblWarning.Location = new Point(28, 155);
            lblWarning.Name = "lblWarning";
            lblWarning.Size = new Size(268, 97);
            lblWarning.TabIndex = 29;
            lblWarning.Text = resources.GetString("lblWarning.Text");
            // 
            // txtVersion
            // 
            txtVersion.BackColor = SystemColors.Control;
            txtVersion.BorderStyle = BorderStyle.None;
            txtVersion.Location = new Point(197, 35);
            txtVersion.Margin = new Padding(2);
            txtVersion.Name = "txtVersion";
            txtVersion.ReadOnly = true;
            txtVersion.Size = new Size(75, 13);
            txtVersion.TabIndex = 30;
            txtVersion.Text = "Version";
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(189, 106);
            label3.Name = "label3";
            label3.Size = new Size(121, 13);
            label3.TabIndex = 35;
            label3.Text = "• Other patents pending";
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(189, 91);
            label2.Name = "label2";
            label2.Size = new Size(122, 13);
            label2.TabIndex = 34;
            label2.Text = "• U.S. Patent 6,944,648";
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(189, 76);
            label1.Name = "label1";
            label1.Size = new Size(122, 13);
            label1.TabIndex = 33;
            label1.Text = "• U.S. Patent 6,289,460";
            // 
            // labelCopyright
            // 
            labelCopyright.AutoSize = true;
            labelCopyright.Location = new Point(192, 57);
            labelCopyright.Margin = new Padding(6, 0, 3, 0);
            labelCopyright.MaximumSize = new Size(0, 17);
            labelCopyright.Name = "labelCopyright";
            labelCopyright.Size = new Size(280, 13);
            labelCopyright.TabIndex = 32;
            labelCopyright.Text = "Copyright© 2003-2009 DocuSign, Inc.  All rights reserved.";
            labelCopyright.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // txtMode
            // 
            txtMode.BackColor = SystemColors.Control;
            txtMode.BorderStyle = BorderStyle.None;
            txtMode.Location = new Point(330, 19);
            txtMode.Margin = new Padding(2);
            txtMode.Name = "txtMode";
            txtMode.ReadOnly = true;
            txtMode.Size = new Size(128, 13);
            txtMode.TabIndex = 36;
            txtMode.Text = "Mode";
            txtMode.TextAlign = HorizontalAlignment.Center;
            // 
            // AboutDialog
            // 
            AcceptButton = btnOK;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = btnOK;
            ClientSize = new Size(473, 260);
            Controls.Add(txtMode);
            Controls.Add(label3);
            Controls.Add(label2);
            Controls.Add(label1);
            Controls.Add(labelCopyright);
            Controls.Add(txtVersion);
            Controls.Add(lblWarning);
            Controls.Add(btnLicense);
            Controls.Add(btnTechSupport);
            Controls.Add(panel1);
            Controls.Add(btnOK);
            Controls.Add(labelProductName);
            Controls.Add(logoPictureBox);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "AboutDialog";
            Padding = new Padding(9);
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "AboutDialog";
            ((ISupportInitialize)logoPictureBox).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public AboutDialog()
        {
            // This must run first, because the lines below write into controls that it creates.
            InitializeComponent();

            try
            {
                Text = String.Format("About {0}", RegistrySettings.AppName);
                labelProductName.Text = RegistrySettings.AppName;
                txtVersion.Text = AssemblyVersion;
                labelCopyright.Text = AssemblyCopyright;
                // For example, a Mode of "Demo" shows as "**** Demo ****". A null or empty mode
                // clears the "Mode" placeholder instead of showing it.
                if (!string.IsNullOrEmpty(RegistrySettings.Instance.Mode))
                {
                    txtMode.Text = string.Format("**** {0} ****", RegistrySettings.Instance.Mode);
                }
                else
                {
                    txtMode.Text = "";
                }
            }
            catch (Exception ex)
            {
                // HandleException returns true when the policy wants the caller to rethrow, and
                // the bare throw keeps the original stack trace. Otherwise the dialog still opens
                // with whatever texts were set before the failure.
                bool rethrow = ExceptionPolicy.HandleException(ex, "UI Policy");
                if (rethrow) throw;
            }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // This replaces the Cancel result that the designer gave this button, so a click
            // reports OK to the caller.
            DialogResult = DialogResult.OK;
            Close();
        }


        private void btnTechSupport_Click(object sender, EventArgs e)
        {
            try
            {
                // Any failure to launch the browser goes to the same policy as the constructor
                // instead of escaping the click handler.
                InternetExplorerLauncher.OpenIE_OrBringToFront(RegistrySettings.TechSupportUrl);
            }
            catch (Exception ex)
            {
                bool rethrow = ExceptionPolicy.HandleException(ex, "UI Policy");
                if (rethrow) throw;
            }
        }

        private void btnLicense_Click(object sender, EventArgs e)
        {
            try
            {
                // The path is built from the application base directory, so it does not depend on
                // the process's current working directory.
                string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EULA.rtf");
                // Process.Start with a document path opens it in the program associated with .rtf.
                // A missing file or a missing association throws, and that exception is sent to
                // the policy.
                System.Diagnostics.Process.Start(fileName);
            }
            catch (Exception ex)
            {
                bool rethrow = ExceptionPolicy.HandleException(ex, "UI Policy");
                if (rethrow) throw;
            }
        }

        #region Assembly Attribute Accessors

        public string AssemblyTitle
        {
            get
            {
                // Get all Title attributes on this assembly
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                // If there is at least one Title attribute
                if (attributes.Length > 0)
                {
                    // Select the first one
                    AssemblyTitleAttribute titleAttribute = attributes[0] as AssemblyTitleAttribute;
                    // If it is not an empty string, return it
                    if (titleAttribute.Title != "")
                        return titleAttribute.Title;
                }
                // If there was no Title attribute, or if the Title attribute was the empty string, return the .exe name
                return Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
            }
        }

        public string AssemblyVersion
        {
            get
            { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        /// <summary>
        /// This getter and the three after it share one pattern: they return an empty string when
        /// the attribute is absent, and otherwise the value of the first attribute found.
        /// </summary>
        public string AssemblyDescription
        {
            get
            {
                // Get all Description attributes on this assembly
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
                // If there aren't any Description attributes, return an empty string
                if (attributes.Length == 0)
                    return "";
                // If there is a Description attribute, return its value
                return (attributes[0] as AssemblyDescriptionAttribute).Description;
            }
        }

        public string AssemblyProduct
        {
            get
            {
                // Get all Product attributes on this assembly
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                // If there aren't any Product attributes, return an empty string
                if (attributes.Length == 0)
                    return "";
                // If there is a Product attribute, return its value
                return (attributes[0] as AssemblyProductAttribute).Product;
            }
        }

        public string AssemblyCopyright
        {
            get
            {
                // Get all Copyright attributes on this assembly
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
                // If there aren't any Copyright attributes, return an empty string
                if (attributes.Length == 0)
                    return "";
                // If there is a Copyright attribute, return its value
                return (attributes[0] as AssemblyCopyrightAttribute).Copyright;
            }
        }

        public string AssemblyCompany
        {
            get
            {
                // Get all Company attributes on this assembly
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
                // If there aren't any Company attributes, return an empty string
                if (attributes.Length == 0)
                    return "";
                // If there is a Company attribute, return its value
                return (attributes[0] as AssemblyCompanyAttribute).Company;
            }
        }

        #endregion
    }
}
