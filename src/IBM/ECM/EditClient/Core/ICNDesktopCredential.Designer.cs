using EditClient;

namespace IBM.ECM.EditClient.Core
{
    partial class ICNDesktopCredential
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
            if (disposing && (components != null))
            {
                components.Dispose();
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
            this.lbl_desktopId = new System.Windows.Forms.Label();
            this.txt_desktopId = new System.Windows.Forms.TextBox();
            this.txt_desktopUsername = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.txt_desktopPassword = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.lbl_ICNURL = new System.Windows.Forms.Label();
            this.txt_ICNURL = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // lbl_desktopId
            // 
            this.lbl_desktopId.AutoSize = true;
            this.lbl_desktopId.Font = new System.Drawing.Font("Segoe UI", 12F);
            this.lbl_desktopId.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.lbl_desktopId.Location = new System.Drawing.Point(21, 81);
            this.lbl_desktopId.Name = "lbl_desktopId";
            this.lbl_desktopId.Size = new System.Drawing.Size(87, 21);
            this.lbl_desktopId.TabIndex = 21;
            this.lbl_desktopId.Text = "Desktop Id:";
            // 
            // txt_desktopId
            // 
            this.txt_desktopId.AccessibleName = global::EditClient.Properties.Resources.Credential_Desktop_Id;
            this.txt_desktopId.Enabled = false;
            this.txt_desktopId.Font = new System.Drawing.Font("Segoe UI", 12F);
            this.txt_desktopId.Location = new System.Drawing.Point(21, 105);
            this.txt_desktopId.Name = "txt_desktopId";
            this.txt_desktopId.ReadOnly = true;
            this.txt_desktopId.Size = new System.Drawing.Size(319, 29);
            this.txt_desktopId.TabIndex = 5;
            this.txt_desktopId.Text = "demo";
            // 
            // txt_desktopUsername
            // 
            this.txt_desktopUsername.AccessibleName = global::EditClient.Properties.Resources.Credential_User_Name;
            this.txt_desktopUsername.Enabled = false;
            this.txt_desktopUsername.Font = new System.Drawing.Font("Segoe UI", 12F);
            this.txt_desktopUsername.Location = new System.Drawing.Point(22, 161);
            this.txt_desktopUsername.Name = "txt_desktopUsername";
            this.txt_desktopUsername.ReadOnly = true;
            this.txt_desktopUsername.Size = new System.Drawing.Size(319, 29);
            this.txt_desktopUsername.TabIndex = 6;
            this.txt_desktopUsername.Text = "admin";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Segoe UI", 12F);
            this.label2.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label2.Location = new System.Drawing.Point(19, 193);
            this.label2.Margin = new System.Windows.Forms.Padding(0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(79, 21);
            this.label2.TabIndex = 23;
            this.label2.Text = "Password:";
            // 
            // txt_desktopPassword
            // 
            this.txt_desktopPassword.AccessibleName = global::EditClient.Properties.Resources.Credential_Password;
            this.txt_desktopPassword.AccessibleRole = System.Windows.Forms.AccessibleRole.Text;
            this.txt_desktopPassword.Font = new System.Drawing.Font("Segoe UI", 12F);
            this.txt_desktopPassword.Location = new System.Drawing.Point(22, 217);
            this.txt_desktopPassword.Name = "txt_desktopPassword";
            this.txt_desktopPassword.PasswordChar = '•';
            this.txt_desktopPassword.Size = new System.Drawing.Size(319, 29);
            this.txt_desktopPassword.TabIndex = 1;
            this.txt_desktopPassword.Text = "12345678";
            this.txt_desktopPassword.TextChanged += new System.EventHandler(this.txt_desktopPassword_TextChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Segoe UI", 12F);
            this.label1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label1.Location = new System.Drawing.Point(19, 137);
            this.label1.Margin = new System.Windows.Forms.Padding(0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(88, 21);
            this.label1.TabIndex = 22;
            this.label1.Text = "User name:";
            // 
            // btnOk
            // 
            this.btnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOk.AutoSize = true;
            this.btnOk.Enabled = false;
            this.btnOk.Font = new System.Drawing.Font("Segoe UI", 12F);
            this.btnOk.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnOk.Location = new System.Drawing.Point(175, 270);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(80, 34);
            this.btnOk.TabIndex = 2;
            this.btnOk.Text = global::EditClient.Properties.Resources.Button_OK;
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.AutoSize = true;
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Font = new System.Drawing.Font("Segoe UI", 12F);
            this.btnCancel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnCancel.Location = new System.Drawing.Point(261, 270);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(80, 34);
            this.btnCancel.TabIndex = 0;
            this.btnCancel.Text = global::EditClient.Properties.Resources.Button_Cancel;
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // lbl_ICNURL
            // 
            this.lbl_ICNURL.AutoSize = true;
            this.lbl_ICNURL.Font = new System.Drawing.Font("Segoe UI", 12F);
            this.lbl_ICNURL.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.lbl_ICNURL.Location = new System.Drawing.Point(19, 25);
            this.lbl_ICNURL.Margin = new System.Windows.Forms.Padding(0);
            this.lbl_ICNURL.Name = "lbl_ICNURL";
            this.lbl_ICNURL.Size = new System.Drawing.Size(72, 21);
            this.lbl_ICNURL.TabIndex = 20;
            this.lbl_ICNURL.Text = "ICN URL:";
            // 
            // txt_ICNURL
            // 
            this.txt_ICNURL.AccessibleName = global::EditClient.Properties.Resources.Credential_ICN_URL;
            this.txt_ICNURL.Enabled = false;
            this.txt_ICNURL.Font = new System.Drawing.Font("Segoe UI", 12F);
            this.txt_ICNURL.Location = new System.Drawing.Point(22, 49);
            this.txt_ICNURL.Name = "txt_ICNURL";
            this.txt_ICNURL.ReadOnly = true;
            this.txt_ICNURL.Size = new System.Drawing.Size(319, 29);
            this.txt_ICNURL.TabIndex = 4;
            this.txt_ICNURL.Text = "http://hostname:port/navigator";
            // 
            // ICNDesktopCredential
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(360, 321);
            this.Controls.Add(this.lbl_ICNURL);
            this.Controls.Add(this.txt_ICNURL);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.txt_desktopUsername);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.txt_desktopPassword);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lbl_desktopId);
            this.Controls.Add(this.txt_desktopId);
            this.Name = "ICNDesktopCredential";
            this.ShowInTaskbar = false;
            this.Text = "IBM Content Navigator Desktop Credentials";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private System.Windows.Forms.Label lbl_desktopId;
        private System.Windows.Forms.TextBox txt_desktopId;
        private System.Windows.Forms.TextBox txt_desktopUsername;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox txt_desktopPassword;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Label lbl_ICNURL;
        private System.Windows.Forms.TextBox txt_ICNURL;
    }
}
