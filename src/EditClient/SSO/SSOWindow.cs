/*
 * Runs a browser-based single sign-on in a modal form and turns the resulting cookies into a
 * connected Desktop. createSSOWindow stores the URL, desktop id and user name in static fields and
 * creates one shared form. showWindow ends the browser session, navigates to the URL and blocks in
 * ShowDialog. Each DocumentCompleted event calls verifySSOLoggedIn, which skips the first page
 * load, then copies the cookies for the loaded URL into a new Desktop and tries to load it;
 * success closes the form. FormClosing marks the login canceled unless it completed, and
 * FormClosed resets the load counter and the shared instance.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using IBM.ECM.NavigatorNet.Model;
using log4net;
using EditClient.Utils;
namespace EditClient.SSO
{
    public class SSOWindow : Form
    {
        private static readonly object _SingletonLock = new object();
        private static readonly ILog sLog = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        
        /// <summary>
        /// Used with InternetSetOption and no handle to flush session cookies, so cookies from an
        /// earlier session don't carry into this sign-on.
        /// </summary>
        private const int INTERNET_OPTION_END_BROWSER_SESSION = 42;
        /// <summary>
        /// Makes InternetGetCookieEx return HttpOnly cookies as well, which script in the page
        /// cannot read.
        /// </summary>
        private const int INTERNET_COOKIE_HTTPONLY = 0x00002000;
        
        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int lpdwBufferLength);
        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetGetCookieEx(
                string pchURL,
                string pchCookieName,
                StringBuilder pchCookieData,
                ref uint pcchCookieData,
                int dwFlags,
                IntPtr lpReserved);

        /// <summary>
        /// The one live form: set by createSSOWindow and cleared in SSOWindow_FormClosed.
        /// </summary>
        public static SSOWindow singleWindow;

        /// <summary>
        /// Set only when a new window is created. originalURL is both the first navigation target
        /// and the substring a loaded URL must contain before its cookies are tried.
        /// </summary>
        private static string originalURL = null;
        private static string desktopID = null;
        private static string userName = null;

        /// <summary>
        /// Built by verifySSOLoggedIn and handed out by showWindow; set to null when verification
        /// throws.
        /// </summary>
        private static Desktop desktop = null;

        /// <summary>
        /// isLoginComplete is set before every programmatic Close, so FormClosing only flags a
        /// cancel when the user closes the window.
        /// </summary>
        private static bool isLoginComplete;
        private static bool SSOLoginCanceled = false;
        
        /// <summary>
        /// Counts verifySSOLoggedIn calls for the current window; 0 marks the first page load,
        /// which is skipped.
        /// </summary>
        private static int windowShowTimmer = 0;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.WebBrowser webBrowser;
        private System.Windows.Forms.ProgressBar progressBar1;

        /// <summary>
        /// isLoginComplete is static, so each new window resets it; the progress bar stays hidden
        /// until the browser reports progress.
        /// </summary>
        public SSOWindow()
        {
            InitializeComponent();
            isLoginComplete = false;
            progressBar1.Visible = false;
        }

        /// <summary>
        /// If a window is already open it is returned unchanged and the new arguments are ignored;
        /// otherwise they are stored in the static fields before the window is built.
        /// </summary>
        public static SSOWindow createSSOWindow(string icnURL, string userId, string desktopId)
        {
            if (singleWindow == null)
            {
                lock (_SingletonLock)
                {
                    originalURL = icnURL;
                    desktopID = desktopId;
                    userName = userId;
                    singleWindow = new SSOWindow();
                }
            }
            return singleWindow;
        }

        /// <summary>
        /// Blocks until the dialog closes. desktop is null in the result when the login was
        /// canceled, or when an error cleared it.
        /// </summary>
        public SSOReturnResultHelper showWindow()
        {
            var _val = 0; 
            bool b_val = InternetSetOption(IntPtr.Zero, INTERNET_OPTION_END_BROWSER_SESSION, IntPtr.Zero, _val);
            
            var uri = new Uri(originalURL);
            sLog.Debug("originalURL: " + originalURL);
            
            webBrowser.Navigate(uri);

            // ShowDialog runs the message loop; the DocumentCompleted handler does the
            // verification and closes the form.
            ShowDialog();

            SSOReturnResultHelper result = new SSOReturnResultHelper();
            result.desktop = SSOLoginCanceled ? null : desktop;
            result.isLoginCanceled = SSOLoginCanceled;
            return result;
        }

        /// <summary>
        /// Returns true only when the page is not the first one loaded, its cookies are non-empty,
        /// url contains originalURL, and a Desktop built from those cookies loads and reports
        /// connected. Exceptions from LoadDesktop reach webBrowser_DocumentCompleted.
        /// </summary>
        public bool verifySSOLoggedIn(String url)
        {
            sLog.Debug("Verify SSO logon. URL: " + url);
            // The first completed document is skipped without reading cookies; the counter then
            // lets every later load be checked.
            if (windowShowTimmer == 0)
            {
                windowShowTimmer++;
                return false;
            }
            windowShowTimmer++;
            sLog.Debug("Window loading: " + url + "|| And timmer value:" + (windowShowTimmer + 1));
            String cookieString = GetGlobalCookies(url);
            // Contains is a substring test: a URL that extends originalURL qualifies, while a page
            // on another host does not.
            if ((cookieString != null) && (!cookieString.Equals("")) && (url.Contains(originalURL)))
            {
                desktop = new Desktop(null);
                desktop.ServiceURL = url;
                desktop.DesktopName = desktopID;
                desktop.AuthenticationPlugin = null;
                desktop.username = userName;

                System.Net.CookieContainer nativeSessionCookie = desktop.SessionManager.SessionCookie;
                // GetGlobalCookies has already swapped the separators to commas, the list form
                // that CookieContainer.SetCookies parses.
                nativeSessionCookie.SetCookies(new Uri(url), cookieString);
                sLog.Debug("SSO Authentication should be done. Try to load desktop with cookie || Desktop URL: " + desktop.ServiceURL + " || Desktop ID: " + desktop.DesktopName);
                try
                {
                    desktop.LoadDesktop();
                    if (desktop.IsConnected())
                    {
                        sLog.Debug("SSO Authentication successfully! Will close the SSO Window soon.");
                        return true;
                    }
                    else
                    {
                        sLog.Debug("SSO Authentication Failed with cookie! Will continue loading.");
                        return false;
                    }
                }
                catch (Exception e)
                {
                    sLog.Debug("Error when loading desktop with cookie.");
                    throw e;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the cookies WinINet holds for uri, HttpOnly ones included, into a buffer of 128 K
        /// characters. Returns null when the call fails or yields nothing.
        /// </summary>
        public static String GetGlobalCookies(string uri)
        {
            uint datasize = 1024 * 128;
            StringBuilder cookieData = new StringBuilder((int) (datasize));
            if (InternetGetCookieEx(uri, null, cookieData, ref datasize, INTERNET_COOKIE_HTTPONLY, IntPtr.Zero) && cookieData.Length > 0)
            {
                // For example "a=1; b=2" becomes "a=1, b=2".
                return cookieData.ToString().Replace(';', ',');
            }
            else
            {
                return null;
            }
        }
        
        private void webBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            try
            {
                if (verifySSOLoggedIn(e.Url.ToString()))
                {
                    SSOLoginCanceled = false;
                    isLoginComplete = true;
                    this.Close();
                }
            }
            catch (Exception ex)
            {
                // An error still ends the dialog as a completed, not canceled, login; the caller
                // must check the returned desktop, which is null here.
                desktop = null;
                SSOLoginCanceled = false;
                isLoginComplete = true;
                Close();
                sLog.Error("Error when doing authentication using SSOWindow" + ex);
            }            
        }

        /// <summary>
        /// Sizes the bar to the browser's reported progress; when neither value is positive and the
        /// browser is Complete, the bar is reset and hidden.
        /// </summary>
        private void webBrowser_ProgressChanged(object sender, WebBrowserProgressChangedEventArgs e)
        {
            progressBar1.Visible = true;
            if(e.CurrentProgress>0 && e.MaximumProgress>0)
            {
                progressBar1.Maximum = Convert.ToInt32(e.MaximumProgress);
                // Math.Min keeps Value within Maximum, since ProgressBar throws when Value exceeds
                // it; 300 of 200 shows a full bar.
                progressBar1.Value = Math.Min(Convert.ToInt32(e.CurrentProgress), progressBar1.Maximum);
            }
            else if (webBrowser.ReadyState == WebBrowserReadyState.Complete)
            {
                if (progressBar1.Value != 0)
                {
                    progressBar1.Value = 0;
                }

                progressBar1.Visible = false;
            }
        }

        /// <summary>
        /// Any close not preceded by a finished verification, such as the user closing the window,
        /// counts as canceled.
        /// </summary>
        private void SSOWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!isLoginComplete)
            {
                SSOLoginCanceled = true;
            }
        }

        /// <summary>
        /// Resetting the counter and the instance lets the next createSSOWindow start over, with
        /// the first page load skipped again.
        /// </summary>
        private void SSOWindow_FormClosed(object sender, FormClosedEventArgs e)
        {
            windowShowTimmer = 0;
            singleWindow = null;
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SSOWindow));
            this.webBrowser = new System.Windows.Forms.WebBrowser();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // webBrowser
            // 
            this.webBrowser.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.webBrowser.Location = new System.Drawing.Point(0, 0);
            this.webBrowser.Margin = new System.Windows.Forms.Padding(0);
            this.webBrowser.MinimumSize = new System.Drawing.Size(20, 22);
            this.webBrowser.Name = "webBrowser";
            this.webBrowser.Size = new System.Drawing.Size(842, 818);
            this.webBrowser.TabIndex = 0;
            this.webBrowser.DocumentCompleted += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(this.webBrowser_DocumentCompleted);
            this.webBrowser.ProgressChanged += new System.Windows.Forms.WebBrowserProgressChangedEventHandler(this.webBrowser_ProgressChanged);
            // 
            // progressBar1
            // 
            this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBar1.Location = new System.Drawing.Point(0, 802);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(842, 16);
            this.progressBar1.TabIndex = 2;
            this.progressBar1.UseWaitCursor = true;
            // 
            // SSOWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.AutoSize = true;
            this.ClientSize = new System.Drawing.Size(844, 818);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.webBrowser);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "SSOWindow";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.SSOWindow_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.SSOWindow_FormClosed);
            this.ResumeLayout(false);
        }
    }
}
