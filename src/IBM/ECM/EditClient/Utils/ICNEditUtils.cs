using EditClient.SSO;
using EditClient.Utils;
using IBM.ECM.EditClient.Core;
using IBM.ECM.EditClient.XML;
using IBM.ECM.NavigatorNet.Model;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;

namespace IBM.ECM.EditClient.Utils
{
    /// <summary>
    /// The program's folders, the logon to a desktop, and the upload, cancel and draft calls that
    /// the edit action and the daemon share.
    /// </summary>
    public class ICNEditUtils
    {
        private static readonly ILog sLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Held by processAction while it checks a document out and by the daemon for each
        /// document it handles.
        /// </summary>
        public static readonly object _SingletonLock = new object();

        public const int FILE_COPY_RETRY_MAX_TIMES = 3;
        public const int FILE_COPY_RETRY_SECONDS = 30;

        private static readonly string[] EXECUTABLE_EXTENSIONS =
        {
            ".exe", ".com", ".bat", ".cmd", ".msi", ".msp", ".scr", ".pif", ".cpl", ".dll", ".hta", ".jar", ".js", ".jse",
            ".vb", ".vbe", ".vbs", ".wsf", ".wsh", ".ps1", ".psm1", ".reg", ".lnk", ".msc", ".sh"
        };

        private static int sUploadingCount = 0;

        public enum SaveOrCLoseStatus { Save, SaveAndCLose, Close }

        public enum UploadStatus { OK, CopyFailedException, DesktopUnableToConnect, UnknownException }

        /// <summary>
        /// ApplicationData\IBM\Content Navigator Edit, created when missing; the log and the XML
        /// files live here.
        /// </summary>
        public static string ICNEditFolder()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IBM", "Content Navigator Edit");
            try
            {
                Directory.CreateDirectory(folder);
            }
            catch (Exception e)
            {
                sLog.Error("ICNEditFolder - cannot create " + folder, e);
            }
            return folder;
        }

        /// <summary>
        /// Holds one folder per downloaded document.
        /// </summary>
        public static string EditDocumentFolder()
        {
            return Path.Combine(ICNEditFolder(), "Documents");
        }

        public static string RandomFolderPath()
        {
            return Path.Combine(EditDocumentFolder(), Guid.NewGuid().ToString());
        }

        public static string DocPath(DocumentINFO docInfo)
        {
            return Path.Combine(EditDocumentFolder(), docInfo.DocFolder, docInfo.DocFileName);
        }

        /// <summary>
        /// The tracked entry of the same document (same id or version series) whose file is still
        /// there, else null.
        /// </summary>
        public static DocumentINFO FindExistingDoc(Item doc)
        {
            return FileTrackingXML.Instance().DocumentINFOList.Find(member =>
                (member.DocId == doc.Id || (doc.VsId != null && member.DocVsId == doc.VsId)) && File.Exists(DocPath(member)));
        }

        public static bool ExecutableExtention(string fileName)
        {
            return EXECUTABLE_EXTENSIONS.Contains(Path.GetExtension(fileName).ToLower());
        }

        public static bool isUploading()
        {
            return sUploadingCount > 0;
        }

        /// <summary>
        /// The repository of the desktop, logged on with SSO when Use SSO is on, else with the
        /// saved credentials or those typed into the credentials dialog. Null when the user
        /// cancels; an InvalidOperationException when the logon fails.
        /// </summary>
        public static Repository getRepository(string navigatorURL, string desktopId, string userId, string repositoryId)
        {
            Desktop desktop;
            if (UseSSO())
            {
                ThreadMethodHelper helper = new ThreadMethodHelper();
                helper.navigatorURL = navigatorURL;
                helper.desktopId = desktopId;
                helper.userName = userId;
                helper.isSSOLoginCanceled = true;
                RunOnSTAThread(ShowSSOWindow, helper);
                if (helper.isSSOLoginCanceled || helper.desktop == null)
                {
                    sLog.Debug("getRepository - SSO logon cancelled");
                    return null;
                }
                desktop = helper.desktop;
            }
            else
            {
                DesktopINFO desktopInfo = SavedDesktopInfo(navigatorURL, desktopId, userId);
                if (string.IsNullOrEmpty(desktopInfo.Password))
                {
                    Dictionary<string, bool> paramDic = new Dictionary<string, bool> { { "cancelled", true } };
                    RunOnSTAThread(delegate (object param)
                    {
                        using (ICNDesktopCredential dialog = new ICNDesktopCredential((Dictionary<string, bool>)param))
                        {
                            dialog.setDesktopConfig(navigatorURL, desktopId, userId);
                            dialog.ShowDialog();
                        }
                    }, paramDic);
                    if (paramDic["cancelled"])
                    {
                        sLog.Debug("getRepository - credentials dialog cancelled");
                        return null;
                    }
                    CredentialsUtil.GetCredentials(desktopInfo);
                }
                desktop = Logon(desktopInfo);
            }

            if (!userId.Equals(desktop.username, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("User ID is different: " + desktop.username + " is signed in, " + userId + " was asked for.");
            }
            Repository repository = desktop.GetRepository(repositoryId);
            if (repository == null)
            {
                throw new InvalidOperationException("Repository " + repositoryId + " is not on desktop " + desktopId);
            }
            return repository;
        }

        private static bool UseSSO()
        {
            if (ConfigXML.FileExists(".Config.xml"))
            {
                ConfigXML config = ConfigXML.Instance();
                config.LatestTrackingXML(".Config.xml");
                return config.UserConfig.isSSO;
            }
            return global::EditClient.Properties.Settings.Default.isSSO;
        }

        private static void ShowSSOWindow(object param)
        {
            ThreadMethodHelper helper = (ThreadMethodHelper)param;
            SSOReturnResultHelper result = SSOWindow.createSSOWindow(helper.navigatorURL, helper.userName, helper.desktopId).showWindow();
            helper.desktop = result.desktop;
            helper.isSSOLoginCanceled = result.isLoginCanceled;
        }

        /// <summary>
        /// Runs a dialog on its own STA thread and waits for it; an exception there is logged and
        /// does not end the program.
        /// </summary>
        private static void RunOnSTAThread(ParameterizedThreadStart start, object param)
        {
            Thread thread = new Thread(delegate (object p)
            {
                try
                {
                    start(p);
                }
                catch (Exception e)
                {
                    sLog.Error("Error in dialog thread", e);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            thread.CurrentCulture = Thread.CurrentThread.CurrentCulture;
            thread.Start(param);
            thread.Join();
        }

        /// <summary>
        /// The desktop with the user's saved credentials; no password when none is saved.
        /// </summary>
        private static DesktopINFO SavedDesktopInfo(string navigatorURL, string desktopId, string userId)
        {
            DesktopINFO desktopInfo = new DesktopINFO();
            desktopInfo.NavigatorURL = navigatorURL;
            desktopInfo.DesktopId = desktopId;
            desktopInfo.UserName = userId.ToLower();
            CredentialsUtil.GetCredentials(desktopInfo);
            return desktopInfo;
        }

        private static Desktop Logon(DesktopINFO desktopInfo)
        {
            try
            {
                return DesktopXML.Instance().ConfigureDesktopAndLogin(desktopInfo);
            }
            catch (WebException e) when (e.Status == WebExceptionStatus.TrustFailure || e.Status == WebExceptionStatus.SecureChannelFailure)
            {
                throw new InvalidOperationException("ICN SSL Certificate failed! " + e.Message, e);
            }
            catch (Exception e) when (!(e is InvalidOperationException))
            {
                sLog.Error("Logon - failed for desktop " + desktopInfo.DesktopId, e);
                throw new InvalidOperationException("Could not login to desktop: " + desktopInfo.DesktopId + ". " + e.Message, e);
            }
        }

        /// <summary>
        /// The tracked document on its server, logged on with the desktop's saved credentials.
        /// </summary>
        private static Item LogonItem(DocumentINFO docInfo)
        {
            DesktopINFO desktopInfo = SavedDesktopInfo(docInfo.NavigatorURL, docInfo.DesktopID, docInfo.userID);
            Item item = new Item(docInfo.ClassName, docInfo.DocId, Logon(desktopInfo).GetRepository(docInfo.RepositoryID));
            item.VsId = docInfo.DocVsId;
            return item;
        }

        /// <summary>
        /// Sends a copy of the tracked file to the server. An edit copy is checked in as a new
        /// version and checked out again, so the document stays checked out while it is open. A
        /// saved (new) document is never checked in: its content goes into the reservation, and
        /// once it is closed its mode turns to edit, so the daemon cancels and cleans it up.
        /// </summary>
        public static UploadStatus UploadDocument(DocumentINFO docInfo, SaveOrCLoseStatus saveOrClose)
        {
            Interlocked.Increment(ref sUploadingCount);
            string copy = null;
            try
            {
                try
                {
                    copy = Path.GetTempFileName();
                    File.Copy(DocPath(docInfo), copy, true);
                }
                catch (Exception e)
                {
                    sLog.Error("UploadDocument - copy failed", e);
                    return UploadStatus.CopyFailedException;
                }

                Item item;
                try
                {
                    item = LogonItem(docInfo);
                }
                catch (Exception e)
                {
                    sLog.Error("UploadDocument - unable to connect", e);
                    return UploadStatus.DesktopUnableToConnect;
                }

                try
                {
                    if ("saved".Equals(docInfo.DocMode))
                    {
                        if (saveOrClose != SaveOrCLoseStatus.Close)
                        {
                            item.SaveContent(copy);
                        }
                        if (saveOrClose != SaveOrCLoseStatus.Save)
                        {
                            docInfo.DocMode = "edit";
                        }
                    }
                    else
                    {
                        item.Checkin(copy, docInfo.needMinor);
                        item.Checkout();
                    }
                    return UploadStatus.OK;
                }
                catch (Exception e)
                {
                    sLog.Error("UploadDocument - upload failed", e);
                    return UploadStatus.UnknownException;
                }
            }
            finally
            {
                if (copy != null && File.Exists(copy)) File.Delete(copy);
                Interlocked.Decrement(ref sUploadingCount);
            }
        }

        public static void CancelCheckout(DocumentINFO docInfo)
        {
            try
            {
                LogonItem(docInfo).CancelCheckout();
            }
            catch (Exception e)
            {
                sLog.Error("CancelCheckout - failed for " + docInfo.DocId, e);
            }
        }

        /// <summary>
        /// cm: puts the file's content back into the draft; the document stays checked out.
        /// </summary>
        public static void SaveDraftBackToDocument(DocumentINFO docInfo)
        {
            try
            {
                LogonItem(docInfo).SaveContent(DocPath(docInfo));
            }
            catch (Exception e)
            {
                sLog.Error("SaveDraftBackToDocument - failed for " + docInfo.DocId, e);
            }
        }
    }
}
