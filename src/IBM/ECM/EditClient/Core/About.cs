/*
 * Shows a borderless About dialog with build and version labels, as one cached instance at a time.
 * ShowAboutDialog takes the instance from GetInstance; if it is hidden it is shown modally and
 * disposed afterwards, otherwise it is restored from minimized and brought forward. Clicking the
 * picture or pressing Escape closes it, and FormClosed clears the cache so the next call builds a
 * new form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using EditClient.Properties;
using log4net;

namespace IBM.ECM.EditClient.Core
{
    public class About : Form
    {
        private static readonly ILog sLog = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private static About sFormInst = null;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label lblBuild;
        private System.Windows.Forms.Label lblVersion;

        private About()
        {
            InitializeComponent();
            lblBuild.Text = "icnedit307.006.0105";
            // The version text is a resource format string with the version number filled in as
            // its argument.
            lblVersion.Text = string.Format(Resources.AboutDlg_Version_Label, "3.0.7");

            // for congestion issue 74615. investigate issue if tool version, 
            // language as well as locale information 
            System.Globalization.CultureInfo currentCulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
            System.Globalization.CultureInfo installCulture = System.Globalization.CultureInfo.InstalledUICulture;
            sLog.Debug("74615 culture " + installCulture.Name);
            sLog.Debug("74615 culture " + currentCulture.Name);

        }

        /// <summary>
        /// Creates the form only when the cache is empty; the cache is cleared again in
        /// About_FormClosed.
        /// </summary>
        private static About GetInstance()
        {
            if (sFormInst == null)
            {
                sFormInst = new About();
            }

            return sFormInst;
        }

        private void About_FormClosed(object sender, FormClosedEventArgs e)
        {
            sFormInst = null;
        }

        public static void ShowAboutDialog()
        {
            About aboutDlg = About.GetInstance();
            if (!aboutDlg.Visible)
            {
                aboutDlg.ShowDialog();
                // A form shown with ShowDialog is hidden rather than disposed when it closes, so
                // it is disposed here; FormClosed has already cleared the cache by then.
                aboutDlg.Dispose();
            }
            else
            {
                if (aboutDlg.WindowState == FormWindowState.Minimized)
                {
                    aboutDlg.WindowState = FormWindowState.Normal;
                }

                aboutDlg.BringToFront();
            }
        }

        private void pictureBox1_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void About_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                this.Close();
            }
        }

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(About));
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.lblBuild = new System.Windows.Forms.Label();
            this.lblVersion = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.Image = Resources.ICNS01;
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            this.pictureBox1.Click += new System.EventHandler(this.pictureBox1_Click);
            // 
            // lblBuild
            // 
            resources.ApplyResources(this.lblBuild, "lblBuild");
            this.lblBuild.BackColor = System.Drawing.Color.White;
            this.lblBuild.Name = "lblBuild";
            // 
            // lblVersion
            // 
            resources.ApplyResources(this.lblVersion, "lblVersion");
            this.lblVersion.BackColor = System.Drawing.Color.White;
            this.lblVersion.Name = "lblVersion";
            // 
            // About
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.lblVersion);
            this.Controls.Add(this.lblBuild);
            this.Controls.Add(this.pictureBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "About";
            this.ShowInTaskbar = false;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.About_FormClosed);
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.About_KeyUp);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
