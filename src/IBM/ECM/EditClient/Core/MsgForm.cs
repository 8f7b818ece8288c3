/*
 * Shows a borderless 400 by 100 pixel popup that slides up at the bottom-right of the primary
 * screen's working area. By default it shows a status line on a dark blue background. Upload and
 * download progress bars can appear in the same spot. showErrorText switches it to an error layout
 * with a white background, bordered strips, a title, an icon and the message. showErrorText and
 * CloseMsgForm move themselves onto the UI thread through Invoke. A worker thread calling
 * showErrorText therefore waits until the error has been painted and the sleep has finished.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;


namespace IBM.ECM.EditClient.Core
{
    public class MsgForm : Form
    {
        /// <summary>
        /// Lets CloseMsgForm call itself again on the thread that owns the window handle.
        /// </summary>
        private delegate void CloseMsgFormDelegate();
        /// <summary>
        /// Matches showErrorText so it can be marshalled through Invoke; the argument array passes
        /// both values, including sleepTime.
        /// </summary>
        public delegate void showErrorTextDelegate(string msg, int sleepTime = 5000);
        [DllImport("user32.dll")]
        private static extern bool AnimateWindow(IntPtr hwnd, int dwTime, int dwFlags);
        /// <summary>
        /// Flags for the Win32 AnimateWindow call; only the slide-up show and the blend-out hide
        /// combinations are used below.
        /// </summary>
        private const int AW_HOR_POSITIVE = 0x00000001;
        private const int AW_HOR_NEGATIVE = 0x00000002;
        private const int AW_VER_POSITIVE = 0x00000004;
        private const int AW_VER_NEGATIVE = 0x00000008;
        private const int AW_CENTER = 0x00000010;
        private const int AW_HIDE = 0x00010000;//消失
        private const int AW_ACTIVE = 0x00020000;//显示
        private const int AW_SLIDE = 0x00040000;
        private const int AW_BLEND = 0x00080000;
        public MsgForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Also sets the message as the accessible name and description, so screen readers announce
        /// it. It restores the normal colors but does not hide controls that showErrorText made
        /// visible.
        /// </summary>
        public void setText(string msg)
        {
            AccessibleName = msg;
            AccessibleDescription = msg;
            IsAccessible = true;
            this.textBox.Text = msg;
            this.textBox.ForeColor = Color.White;
            this.BackColor = Color.FromArgb(0x07, 0x38, 0x63);
        }

        public void showErrorText(string msg, int sleepTime = 5000)
        {
            // A call from a worker thread is re-run synchronously on the UI thread, so the caller
            // blocks for the whole method, sleep included.
            if (this.InvokeRequired)
            {
                showErrorTextDelegate sd = new showErrorTextDelegate(showErrorText);
                this.Invoke(sd, new Object[] { msg, sleepTime});
                return;
            }
            // Hides the normal text and both progress bars, which share the client area with the
            // error controls, so only the error layout is seen.
            this.textBox.Visible = false;
            showUploadingProgressBar(false);
            showDownloadingProgressBar(false);

            this.BackColor = Color.White;
            this.topBorder.Visible = true;
            this.bottomBorder.Visible = true;
            this.leftBorder.Visible = true;
            this.rightBorder.Visible = true;

            this.errorTitle.Visible = true;
            this.errorMessage.Text = msg;
            this.errorMessage.Visible = true;
            this.pictureBox.Visible = true;

            this.BringToFront();
            this.TopMost = true;
            // Forces a paint now, because during the Sleep below the UI thread handles no
            // messages.
            this.Refresh();
            // Keeps the error on screen for sleepTime milliseconds (default 5000) while the UI
            // thread is blocked.
            Thread.Sleep(sleepTime);
        }
        private void MsgForm_Load(object sender, EventArgs e)
        {

            // Puts the form flush with the bottom-right corner: with a working area right of 1920,
            // bottom of 1040 and a 400 by 100 form, the location is (1520, 940).
            int x, y;

            Rectangle workingRectangle = Screen.PrimaryScreen.WorkingArea;

            x = workingRectangle.Right - this.Width;

            y = Screen.PrimaryScreen.WorkingArea.Bottom - this.Height;

            this.Location = new Point(x, y);

            // Slides the window in over one second; AW_VER_NEGATIVE animates from bottom to top,
            // and AW_ACTIVE activates it.
            AnimateWindow(this.Handle, 1000, AW_SLIDE | AW_VER_NEGATIVE | AW_ACTIVE);

        }
        public void CloseMsgForm()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new CloseMsgFormDelegate(CloseMsgForm));
                return;
            }

            // Fades the window out over one second first; any exception from the animation is
            // swallowed so that Close still runs.
            try
            {
                AnimateWindow(this.Handle, 1000, AW_BLEND | AW_HIDE);
            }
            catch { }
            this.Close();
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private TextBox textBox;
        /// <summary>
        /// The top strip is a 6 pixel red bar and the other three are 2 pixel grey bars, together
        /// framing the error layout; all start hidden.
        /// </summary>
        private System.Windows.Forms.Label topBorder;
        private System.Windows.Forms.Label bottomBorder;
        private System.Windows.Forms.Label leftBorder;
        private System.Windows.Forms.Label rightBorder;
        /// <summary>
        /// Both bars have the same location and size, (12, 48) and 376 by 21, so showing both at
        /// once would overlap them.
        /// </summary>
        private ProgressBar DocUploadingprogressBar;
        private NewProgressBar DocDownloadingprogressBar;
        private PictureBox pictureBox;
        private System.Windows.Forms.Label errorTitle;
        private System.Windows.Forms.Label errorMessage;
        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion
        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.textBox = new TextBox();
            this.topBorder = new System.Windows.Forms.Label();
            this.bottomBorder = new System.Windows.Forms.Label();
            this.leftBorder = new System.Windows.Forms.Label();
            this.rightBorder = new System.Windows.Forms.Label();
            this.errorTitle = new System.Windows.Forms.Label();
            this.errorMessage = new System.Windows.Forms.Label();
            this.pictureBox = new System.Windows.Forms.PictureBox();
            this.DocDownloadingprogressBar = new NewProgressBar();
            this.DocUploadingprogressBar = new ProgressBar();
            this.SuspendLayout();

            this.textBox.Multiline = true;
            this.textBox.BorderStyle = BorderStyle.None;
            this.textBox.TabStop = false;
            this.textBox.BackColor = Color.FromArgb(0x07, 0x38, 0x63);
            this.textBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.textBox.Location = new System.Drawing.Point(12, 9);
            this.textBox.Name = "textBox";
            this.textBox.Size = new System.Drawing.Size(376, 82);
            this.textBox.ForeColor = Color.White;
            this.textBox.TabIndex = 0;

            this.topBorder.BackColor = System.Drawing.Color.FromArgb(207, 42, 39);
            this.topBorder.Location = new System.Drawing.Point(0, 0);
            this.topBorder.Name = "topBorder";
            this.topBorder.Size = new System.Drawing.Size(400, 6);
            this.topBorder.TabIndex = 0;
            this.topBorder.Visible = false;

            this.bottomBorder.BackColor = System.Drawing.Color.FromArgb(204, 204, 204);
            this.bottomBorder.Location = new System.Drawing.Point(0, 98);
            this.bottomBorder.Name = "bottomBorder";
            this.bottomBorder.Size = new System.Drawing.Size(400, 2);
            this.bottomBorder.TabIndex = 0;
            this.bottomBorder.Visible = false;

            this.leftBorder.BackColor = System.Drawing.Color.FromArgb(204, 204, 204);
            this.leftBorder.Location = new System.Drawing.Point(0, 6);
            this.leftBorder.Name = "leftBorder";
            this.leftBorder.Size = new System.Drawing.Size(2, 94);
            this.leftBorder.TabIndex = 0;
            this.leftBorder.Visible = false;

            this.rightBorder.BackColor = System.Drawing.Color.FromArgb(204, 204, 204);
            this.rightBorder.Location = new System.Drawing.Point(398, 6);
            this.rightBorder.Name = "rightBorder";
            this.rightBorder.Size = new System.Drawing.Size(2, 94);
            this.rightBorder.TabIndex = 0;
            this.rightBorder.Visible = false;

            this.errorTitle.BackColor = Color.White;
            this.errorTitle.ForeColor = Color.FromArgb(153, 153, 153);
            this.errorTitle.Location = new System.Drawing.Point(60, 20);
            this.errorTitle.Name = "errorTitle";
            this.errorTitle.Size = new System.Drawing.Size(200, 30);
            this.errorTitle.Text = global::EditClient.Properties.Resources.Message_Error;
            this.errorTitle.AutoEllipsis = false;
            this.errorTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 13F, System.Drawing.FontStyle.Bold);
            this.errorTitle.TabIndex = 0;
            this.errorTitle.Visible = false;

            this.errorMessage.BackColor = Color.White;
            this.errorMessage.ForeColor = Color.FromArgb(153, 153, 153);
            this.errorMessage.Location = new System.Drawing.Point(60, 50);
            this.errorMessage.Name = "errorMessage";
            this.errorMessage.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.2F, System.Drawing.FontStyle.Bold);
            this.errorMessage.Size = new System.Drawing.Size(320, 50);
            this.errorMessage.TabIndex = 0;
            this.errorMessage.Visible = false;

            this.pictureBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.pictureBox.Location = new System.Drawing.Point(30, 20);
            this.pictureBox.Name = "pictureBox";
            this.pictureBox.Size = new System.Drawing.Size(30, 30);
            this.pictureBox.TabIndex = 0;
            this.pictureBox.Visible = false;
            this.pictureBox.Image = global::EditClient.Properties.Resources.error;
            this.pictureBox.TabStop = false;

            this.DocDownloadingprogressBar.Location = new System.Drawing.Point(12, 48);
            this.DocDownloadingprogressBar.Name = "DocDownloadingprogressBar";
            this.DocDownloadingprogressBar.Size = new System.Drawing.Size(376, 21);
            this.DocDownloadingprogressBar.TabIndex = 1;
            this.DocDownloadingprogressBar.Visible = false;

            this.DocUploadingprogressBar.Location = new System.Drawing.Point(12, 48);
            this.DocUploadingprogressBar.Name = "DocUploadingprogressBar";
            this.DocUploadingprogressBar.Size = new System.Drawing.Size(376, 21);
            this.DocUploadingprogressBar.TabIndex = 1;
            this.DocUploadingprogressBar.Visible = false;

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(0x07, 0x38, 0x63);
            this.ClientSize = new System.Drawing.Size(400, 100);
            this.Controls.Add(this.DocDownloadingprogressBar);
            this.Controls.Add(this.DocUploadingprogressBar);
            this.Controls.Add(this.textBox);
            this.Controls.Add(this.topBorder);
            this.Controls.Add(this.bottomBorder);
            this.Controls.Add(this.rightBorder);
            this.Controls.Add(this.leftBorder);
            this.Controls.Add(this.errorMessage);
            this.Controls.Add(this.errorTitle);
            this.Controls.Add(this.pictureBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "MsgForm";
            this.ShowInTaskbar = false;
            this.Load += new System.EventHandler(this.MsgForm_Load);

            this.ResumeLayout(false);

        }


        /// <summary>
        /// Sets the upper bound that later setDownloadingProgressBarValue calls count toward.
        /// </summary>
        public void setDownloadingProgressBarMaxSize(int maxSize)
        {
            this.DocDownloadingprogressBar.Maximum = maxSize;
        }

        public void setDownloadingProgressBarValue(int value)
        {
            this.DocDownloadingprogressBar.Value = value;
        }


        public void showDownloadingProgressBar(bool bshow)
        {
            this.DocDownloadingprogressBar.Visible = bshow;
        }

        public void setDownloadingProgressBarStyle(System.Windows.Forms.ProgressBarStyle style)
        {
            this.DocDownloadingprogressBar.Style = style;
        }

        /// <summary>
        /// The upload bar only exposes visibility and style here, so it is driven by its Style
        /// rather than by a value.
        /// </summary>
        public void showUploadingProgressBar(bool bshow)
        {
            this.DocUploadingprogressBar.Visible = bshow;
        }

        public void setUploadingProgressBarStyle(System.Windows.Forms.ProgressBarStyle style)
        {
            this.DocUploadingprogressBar.Style = style;
        }

        #endregion
    }
}
