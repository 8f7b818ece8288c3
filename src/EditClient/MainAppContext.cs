/*
 * Runs the edit client as a tray-only Windows Forms application. Main reads an optional
 * culture=... argument, sets up logging and per-user browser feature-control registry values, and
 * stops if another process with the same name runs in the same session. It then starts the HTTP
 * service and the temp-file cleanup daemon and runs the message loop with this context. The tray
 * menu opens a copy of the log, cleans temp folders, sets the retry flag, shows About, toggles SSO
 * in .Config.xml, or exits. Cleanup and exit run on background workers; while a download or upload
 * is in progress, they poll with timers until both have finished.
 */
using IBM.ECM.EditClient.Core;
using IBM.ECM.EditClient.Daemon;
using IBM.ECM.EditClient.Utils;
using IBM.ECM.EditClient.XML;
using log4net;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Timers;
using System.Windows.Forms;

namespace EditClient
{
	public class MainAppContext : ApplicationContext
	{
		private const string APP_LOG_FILE_NAME = "edit-app.log";
		/// <summary>
		/// Name of the copy that OpenLogFile opens, so the viewer gets a copy instead of
		/// APP_LOG_FILE_NAME itself.
		/// </summary>
		private const string APP_LOG_FILE_NAME_OPEN = "edit-app1.log";
		private static NotifyIcon mNotifyIcon = null;
		/// <summary>
		/// Holds text passed to setNotifyText before the icon exists; the constructor applies it to
		/// the new icon.
		/// </summary>
		private static string mNotifyText = Properties.Resources.ProductName;
		private static readonly ILog sLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private const string MENU_SSO_KEY = "Use_SSO";
		private System.Timers.Timer mExitTimer;
		private System.Timers.Timer mCleanUpTimer;
		/// <summary>
		/// Culture parsed from the command line; background workers copy it onto their own thread
		/// so messages shown there use the same resources.
		/// </summary>
		private static CultureInfo setCulture;

		public static bool IsExiting { get { return mIsExiting; } }

		/// <summary>
		/// Set to true by the Retry menu item; the constructor resets it to false.
		/// </summary>
		public static bool Retry { get; set; }

		public MainAppContext()
		{
			// The icon must exist before buildContextMenu attaches the menu to it, and it is made
			// visible only after the menu is in place.
			mNotifyIcon = new NotifyIcon();
			mNotifyIcon.Icon = Properties.Resources.edit_client_16;
			mNotifyIcon.Text = mNotifyText;
			buildContextMenu();
			mNotifyIcon.Visible = true;
			mNotifyIcon.Click += notifyIcon_Click;
			Retry = false;
		}

		/// <summary>
		/// Can be called before the context exists: the text is then kept in mNotifyText and
		/// applied when the constructor creates the icon.
		/// </summary>
		public static void setNotifyText(String text)
		{
			if (mNotifyIcon == null)
			{
				mNotifyText = text;
			}
			else
			{
				mNotifyIcon.Text = text;
			}
		}

		private void buildContextMenu()
		{
			mNotifyIcon.ContextMenuStrip = new ContextMenuStrip();
			mNotifyIcon.ContextMenuStrip.Items.Add(Properties.Resources.Menu_Option_EditLog, null, Menu_ViewLog_Click);
			mNotifyIcon.ContextMenuStrip.Items.Add(Properties.Resources.Menu_Option_CleanTempFolders, null, Menu_CleanTempFolders_Click);
			mNotifyIcon.ContextMenuStrip.Items.Add(Properties.Resources.Menu_Option_Retry, null, Menu_Retry_Click);
			mNotifyIcon.ContextMenuStrip.Items.Add(Properties.Resources.Menu_Option_About, null, Menu_About_Click);
			mNotifyIcon.ContextMenuStrip.Items.Add("-");
			// Built as a named item with key MENU_SSO_KEY so notifyIcon_Click can find it with
			// Items.Find and refresh its check mark.
			mNotifyIcon.ContextMenuStrip.Items.Add(new ToolStripMenuItem(Properties.Resources.Menu_Option_UseSSO, null, Menu_SSO_Click, MENU_SSO_KEY));
			mNotifyIcon.ContextMenuStrip.Items.Add("-");
			mNotifyIcon.ContextMenuStrip.Items.Add(Properties.Resources.Menu_Option_Exit, null, Menu_Exit_Click);
		}

		private void notifyIcon_Click(object sender, System.EventArgs e)
		{
			MouseEventArgs me = null;
			if (e is MouseEventArgs)
			{
				me = (MouseEventArgs)e;
			}

			if (mNotifyIcon.ContextMenuStrip != null && me != null
				&& me.Button == MouseButtons.Left)
			{
				// NotifyIcon opens its ContextMenuStrip by itself only on right-click; invoking
				// the non-public ShowContextMenu through reflection opens it on left-click as
				// well.
				MethodInfo mi = typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);
				mi.Invoke(mNotifyIcon, null);
			}

			if (mNotifyIcon.ContextMenuStrip != null && me != null
				&& me.Button == MouseButtons.Right)
			{
				MethodInfo mi = typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);
				mi.Invoke(mNotifyIcon, null);
			}


			// On every click the SSO check mark is refreshed, from .Config.xml when that file
			// exists and otherwise from the application settings. Find with searchAllChildren
			// false looks only at top-level items, and index 0 is the item built in
			// buildContextMenu.
			ToolStripMenuItem menuSSO = (ToolStripMenuItem)mNotifyIcon.ContextMenuStrip.Items.Find(MENU_SSO_KEY, false)[0];
			if (ConfigXML.FileExists(".Config.xml"))
			{
				ConfigXML config = ConfigXML.Instance();
				config.LatestTrackingXML(".Config.xml");
				menuSSO.Checked = config.UserConfig.isSSO;
			}
			else
			{
				menuSSO.Checked = Properties.Settings.Default.isSSO;
			}

		}

		/// <summary>
		/// Flips the check mark, then writes a new UserConfig carrying that isSSO value into
		/// .Config.xml through the shared ConfigXML instance.
		/// </summary>
		private void Menu_SSO_Click(object sender, System.EventArgs e)
		{
			ToolStripMenuItem freshmenuitem = sender as ToolStripMenuItem;
			freshmenuitem.Checked = !freshmenuitem.Checked;

			ConfigXML config = ConfigXML.Instance();
			UserConfig userCfg = new UserConfig();
			userCfg.isSSO = freshmenuitem.Checked;
			config.UserConfig = userCfg;
			config.WriteXML(".Config.xml");
		}

		/// <summary>
		/// Called from the cleanup worker while a transfer is in progress. The timer is created
		/// once and re-enabled on later calls; it ticks every 100 ms.
		/// </summary>
		private void WaitToCleanUp()
		{
			if (mCleanUpTimer == null)
			{
				mCleanUpTimer = new System.Timers.Timer();
				mCleanUpTimer.Interval = 100;
				mCleanUpTimer.Elapsed += CleanUpTimer_Elapsed;
			}
			if (mCleanUpTimer != null) mCleanUpTimer.Enabled = true;
		}

		/// <summary>
		/// Elapsed fires on a pool thread until no download count is above zero and no upload runs.
		/// The timer is disabled before cleaning so later ticks stop calling
		/// HandleCleanupTempFolder.
		/// </summary>
		private void CleanUpTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			if (ICNEditAction.isDownloadingCount() <= 0 && !ICNEditUtils.isUploading())
			{
				sLog.Debug("No document is downloading or uploading, ok to clean up temp folder.");
				mCleanUpTimer.Enabled = false;
				HandleCleanupTempFolder();
			}
		}

		/// <summary>
		/// Sets the daemon's IsTempFilesCleanedImmediately flag and spins until it reads false
		/// again, then reports success. It relies on ICNTempFilesCleanProgram clearing the flag,
		/// and it runs on a worker or timer thread, not the UI thread.
		/// </summary>
		private void HandleCleanupTempFolder()
		{
			ICNTempFilesCleanProgram.IsTempFilesCleanedImmediately = true;
			while (ICNTempFilesCleanProgram.IsTempFilesCleanedImmediately)
			{
				// wait until temp file cleaned
			}

			MessageBox.Show(Properties.Resources.Message_Success_CleanTempFolder, Properties.Resources.ProductName, MessageBoxButtons.OK);
		}

		private void Menu_CleanTempFolders_Click(object sender, System.EventArgs e)
		{
			// Asks for confirmation first; on Cancel nothing happens.
			DialogResult result = ErrorHandler.ShowOKCancelMessage(Properties.Resources.Message_Warning_CleanTempFolder, Properties.Resources.ProductName,
				MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
			if (result == DialogResult.OK)
			{
				// The worker lets the menu handler return at once while the cleanup and its
				// message box run on another thread.
				BackgroundWorker bw = new BackgroundWorker();
				bw.DoWork += (object param0, DoWorkEventArgs param1) =>
				{
					// Applies the command-line culture to this worker thread so the success
					// message uses it.
					if (setCulture != null) Thread.CurrentThread.CurrentUICulture = setCulture;

					// With a transfer in progress, cleanup is deferred to the 100 ms timer;
					// otherwise it runs now on this worker.
					if (ICNEditAction.isDownloadingCount() > 0 || ICNEditUtils.isUploading())
					{
						WaitToCleanUp();
					}
					else
					{
						HandleCleanupTempFolder();
					}
				};
				bw.RunWorkerAsync();
			}
		}

		private void Menu_Retry_Click(object sender, System.EventArgs e)
		{
			Retry = true;
		}

		private void Menu_Exit_Click(object sender, System.EventArgs e)
		{
			// Set before any check so IsExiting already reports true while the exit waits for
			// transfers.
			mIsExiting = true;

			BackgroundWorker bw = new BackgroundWorker();
			bw.DoWork += (object param0, DoWorkEventArgs param1) =>
			{
				if (ICNEditAction.isDownloadingCount() > 0 || ICNEditUtils.isUploading())
				{
					DialogResult result = ErrorHandler.ShowYesNoMessage(
							String.Format(Properties.Resources.Exit_WaitforDocumentUploadDownloadComplete, Properties.Resources.ProductName),
							null, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
					// Yes exits right away even though a transfer is running; No hands the exit to
					// the 500 ms polling timer.
					if (result == DialogResult.Yes)
					{
						exitDirectly();
					}
					else
					{
						waitToExit();
					}
				}
				else
				{
					exitDirectly();
				}
			};
			bw.RunWorkerAsync();
		}

		/// <summary>
		/// Creates and starts the timer only once; calls made while it already exists do nothing.
		/// </summary>
		private void waitToExit()
		{
			if (mExitTimer == null)
			{
				sLog.Debug("Waiting until the current document is downloaded or uploaded to exit.");
				mExitTimer = new System.Timers.Timer();
				mExitTimer.Interval = 500;
				mExitTimer.Elapsed += exitTimer_Elapsed;
				mExitTimer.Enabled = true;
			}
		}

		private void exitTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			if (ICNEditAction.isDownloadingCount() <= 0 && !ICNEditUtils.isUploading())
			{
				sLog.Debug("No document is downloading or uploading, ok to exit.");
				mExitTimer.Enabled = false;
				exitDirectly();
			}
		}

		/// <summary>
		/// Hides the icon before Application.Exit so it does not linger in the notification area
		/// after the process ends.
		/// </summary>
		private void exitDirectly()
		{
			mNotifyIcon.Visible = false;
			Application.Exit();
		}



		private void Menu_ViewLog_Click(object sender, System.EventArgs e)
		{
			OpenLogFile();
		}

		private void OpenLogFile()
		{
			// Builds the log path from the roaming AppData folder plus fixed vendor and product
			// subfolders.
			string file = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
					   + "\\" + "IBM"
					   + "\\" + "Content Navigator Edit"
						 + "\\" + APP_LOG_FILE_NAME;

			string fileCopy = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
					   + "\\" + "IBM"
					   + "\\" + "Content Navigator Edit"
						 + "\\" + APP_LOG_FILE_NAME_OPEN;
			// The previous copy is deleted first because File.Copy without overwrite throws when
			// the destination already exists.
			if (File.Exists(fileCopy))
			{
				File.Delete(fileCopy);
			}
			if (File.Exists(file))
			{
				File.Copy(file, fileCopy);
				FileUtils.LaunchFile(fileCopy);
			}
			else
			{
				// When the log is missing, shows an error naming the expected path; any earlier
				// copy has already been deleted by then.
				ErrorHandler.ShowError(String.Format(Properties.Resources.Error_LogFileNotFound, file));
			}
		}

		private void Menu_About_Click(object sender, System.EventArgs e)
		{
			About.ShowAboutDialog();
		}

		private const uint MAX_CONNECTIONS_PER_SERVER = 20;

		private const uint Internet_Explorer_11_Mode = 11000;

		/// <summary>
		/// Per-user feature-control root: each feature is a subkey holding one DWORD value per
		/// executable file name.
		/// </summary>
		private static string IE_FeatureControlKey = "Software\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\";

		/// <summary>
		/// Creates or opens the feature subkey and stores the value under this executable's file
		/// name. For example, FEATURE_BROWSER_EMULATION receives Internet_Explorer_11_Mode for the
		/// running exe.
		/// </summary>
		private static void SetBrowserFeature(string feature, uint value)
		{
			// Get the exe file name.
			string exe = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);

			// Open or create the key.
			string subKey = IE_FeatureControlKey + feature;

			using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(subKey))
			{
				// Set the value.
				k.SetValue(exe, value, Microsoft.Win32.RegistryValueKind.DWord);
			}
		}

		/// <summary>
		/// Backing field for IsExiting; only the Exit menu item sets it.
		/// </summary>
		static bool mIsExiting = false;
		[STAThread]
		static void Main(string[] args)
		{
			try
			{
				// Culture is set first so the messages shown later in Main use it.
				SetCurrentCulture(getArgument(args, "culture"));

				// Logging is configured from log4net.config only if the repository is not
				// configured yet; the same check after the process scan does nothing once this one
				// has succeeded.
				if (!LogManager.GetRepository().Configured)
				{
					Logger.InitLogger("log4net.config");
				}

				// Raises the per-server connection limits to 20 and sets browser emulation for
				// this executable before Application.Run starts the UI.
				SetBrowserFeature("FEATURE_MAXCONNECTIONSPERSERVER", MAX_CONNECTIONS_PER_SERVER);
				SetBrowserFeature("FEATURE_MAXCONNECTIONSPER1_0SERVER", MAX_CONNECTIONS_PER_SERVER);
				SetBrowserFeature("FEATURE_BROWSER_EMULATION", Internet_Explorer_11_Mode);

				// Single-instance check: another process with the same name in the same Windows
				// session makes this one show a message and return before any service starts.
				// Processes in other sessions are ignored.
				Process currentProcess = Process.GetCurrentProcess();
				Process[] processes = Process.GetProcessesByName(currentProcess.ProcessName);
				foreach (Process mLastProcess in processes)
				{
					// Reading another process's properties can throw, for example when it has
					// already exited; such processes are skipped.
					try
					{
						if (currentProcess.Id != mLastProcess.Id && currentProcess.SessionId == mLastProcess.SessionId)
						{

							sLog.Debug("Already found " + currentProcess.ProcessName + " running in another process, exiting application");
							MessageBox.Show(string.Format(Properties.Resources.Error_Found_Existing_Process, Properties.Resources.ProductName));
							return;
						}
					}
					catch (Exception)
					{
					}
				}

				if (!LogManager.GetRepository().Configured)
				{
					Logger.InitLogger("log4net.config");
				}
				sLog.Debug("Current culture is " + Thread.CurrentThread.CurrentCulture);
				sLog.Debug("Current UI culture is " + Thread.CurrentThread.CurrentUICulture);


				// Started only after the single-instance check and before Application.Run, which
				// blocks until Application.Exit.
				IBM.ECM.EditClient.HttpServer.ICNEditHttpService.startService();


				// SSL certificate validation is switched on only when the setting is true;
				// otherwise the library flag is left unchanged.
				if (Properties.Settings.Default.ValidateSSLCertificate)
				{
					IBM.ECM.NavigatorNet.Util.ClassProperty.VALIDATE_SSL_CERTIFICATE = true;

				}

				ICNTempFilesCleanProgram.StartDaemon();



				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
				Application.Run(new MainAppContext());

			}
			catch (Exception ex)
			{
				// Any startup failure is logged with its stack trace and Main returns, ending the
				// process.
				sLog.Error("Error when starting application. " + ex.StackTrace);
			}
		}

		/// <summary>
		/// Sets only the UI culture, which selects resource strings; the formatting culture is left
		/// unchanged. An unknown id makes CultureInfo throw, which is logged, and the defaults stay
		/// in place.
		/// </summary>
		private static void SetCurrentCulture(String cultureId)
		{
			try
			{

				if (!string.IsNullOrEmpty(cultureId))
				{
					String id = cultureId;

					CultureInfo culture = new CultureInfo(id);
					sLog.Debug("Setting culture to " + culture.ToString());
					Thread.CurrentThread.CurrentUICulture = culture;
					setCulture = culture;
				}
			}
			catch (Exception e)
			{
				sLog.Debug("Error setting CurrentUICulture: " + e.Message);
			}
		}

		/// <summary>
		/// Returns the text after the first argument that starts with name=, e.g. args
		/// {culture=fr-FR} with name culture gives fr-FR; returns null when no argument matches.
		/// The match is case-sensitive.
		/// </summary>
		private static String getArgument(String[] args, String argName)
		{
			String result;
			argName = argName + "=";  // e.g. culture=en-US
			foreach (String arg in args)
			{
				if (arg.StartsWith(argName))
				{
					result = arg.Substring(argName.Length);
					return result;
				}
			}
			return null;  // no match for wanted argument

		}
	}
}
