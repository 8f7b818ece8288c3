/*
 * Downloads a repository document into a hidden local edit folder, opens it with its associated
 * application, and waits for that application to release the file so the edit can be recorded or
 * undone. processAction holds ICNEditUtils._SingletonLock while it connects, picks the version to
 * fetch (checking it out or reusing a reservation in "edit" mode) and rejects executable file
 * names. It then calls getDocumentContent_CurrentVersion outside the lock, which either streams
 * the content or reuses a tracked copy. A new download is recorded as a DocumentINFO in the
 * FileTrackingXML singleton and saved to ".FileTracking.xml" before handleEdit launches it. The
 * static mIsDownloadingCount is raised and lowered around downloads, and isDownloadingCount
 * exposes it.
 */
using IBM.ECM.EditClient.Utils;
using IBM.ECM.EditClient.XML;
using IBM.ECM.NavigatorNet.Model;
using log4net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Web;


namespace IBM.ECM.EditClient.Core
{
    /// <summary>
    /// One instance serves one request: processAction creates msgDownLoadDOC and sets isNewDoc, and
    /// getDocumentContent_CurrentVersion and handleEdit read them, so those two are meant to run
    /// after processAction on the same instance.
    /// </summary>
    public class ICNEditAction
    {
        /// <summary>
        /// Set at construction and reset when a sized download starts; handleEdit closes the
        /// message form once more than 3 seconds have passed since this moment.
        /// </summary>
        private DateTime startTimestamp = DateTime.Now;
        private static readonly ILog sLog =
                LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Progress and error window shown during the action; it is null until processAction
        /// assigns it.
        /// </summary>
        private MsgForm msgDownLoadDOC;
        /// <summary>
        /// Static, so it is shared by all instances and changed only through Interlocked. For a
        /// fresh download it goes 0 to 1 in processAction, to 2 in
        /// getDocumentContent_CurrentVersion, back to 1 after the rename and to 0 before
        /// handleEdit. The reuse path goes 1, 0 while the editor is open, 1, and then 0.
        /// </summary>
        private static int mIsDownloadingCount = 0;
        /// <summary>
        /// True only when a P8 reservation's properties show major 0 and minor 1; handleEdit then
        /// marks the tracked entry "saved".
        /// </summary>
        private bool isNewDoc = false;

        /// <summary>
        /// Used to bring the message form to the front before it is shown.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// A non-zero result means some download counted by this class is in progress; the read is
        /// not interlocked.
        /// </summary>
        public static int isDownloadingCount()
        {
            return mIsDownloadingCount;
        }

        /// <summary>
        /// Atomic decrement. getDocumentContent_CurrentVersion calls it so that time spent editing
        /// a reused copy is not counted as downloading.
        /// </summary>
        public static void minusDownloadingCount()
        {
            Interlocked.Decrement(ref mIsDownloadingCount);
        }
        /// <summary>
        /// Connects, resolves the document, downloads it and hands it to handleEdit. Every early
        /// return inside the lock happens before the counter is raised.
        /// </summary>
        public void processAction()
        {
            sLog.Debug("processAction - enter");
            Repository repos = null;
            Item doc;
            IDictionary<string, object> p = null;
            int minorThreshold = 0;
            bool hasReservationContent = false;

            // Serializes connecting and checkout among callers sharing this lock; the download and
            // editing happen after the lock is released.
            lock (ICNEditUtils._SingletonLock)
            {
                sLog.Debug("processAction - enter singleton lock");
                // When the application is shutting down, the request is dropped before any window
                // is created.
                if (global::EditClient.MainAppContext.IsExiting)
                {
                    return;
                }

                msgDownLoadDOC = new MsgForm();
                msgDownLoadDOC.setText(global::EditClient.Properties.Resources.Message_Processing);

                // This brings the window to front, seems gives it focus as well.
                SetForegroundWindow(msgDownLoadDOC.Handle);
                msgDownLoadDOC.TopMost = true;

                msgDownLoadDOC.Show();

                try
                {
                    // Failures are told apart only by substrings of the exception message: SSL
                    // certificate, different logon user, or any other connection failure. Each
                    // shows an error, closes the form and ends the action.
                    repos = ICNEditUtils.getRepository(navigatorURL, desktopId, userId, repositoryId);
                }
                catch (InvalidOperationException ex)
                {
                    if (ex.Message.Contains("ICN SSL Certificate failed!"))
                    {
                        sLog.Error(String.Format(global::EditClient.Properties.Resources.Error_Validate_SSL_Certificate, desktopId));
                        msgDownLoadDOC.showErrorText(String.Format(global::EditClient.Properties.Resources.Error_Validate_SSL_Certificate, desktopId), 5000);
                        msgDownLoadDOC.CloseMsgForm();
                    }
                    else if (ex.Message.Contains("User ID is different"))
                    {
                        msgDownLoadDOC.showErrorText(String.Format(global::EditClient.Properties.Resources.Error_Different_Logon_User), 5000);
                        msgDownLoadDOC.CloseMsgForm();
                    }
                    else
                    {
                        sLog.Error(String.Format(global::EditClient.Properties.Resources.Error_DesktopUnableToConnect, desktopId));
                        msgDownLoadDOC.showErrorText(String.Format(global::EditClient.Properties.Resources.Error_DesktopUnableToConnect, desktopId), 5000);
                        msgDownLoadDOC.CloseMsgForm();
                    }
                    return;
                }

                // A null repository ends the action with no error text.
                if (repos == null)
                {
                    return;
                }

                // The item starts with an empty name; the getContentItem calls below fill in its
                // details.
                doc = new Item("", docId, repos);
                doc.VsId = vsId;
                try
                {
                    // The mode is compared case-insensitively, so "EDIT" also takes this branch.
                    // Anything else fetches the default content item with no checkout.
                    if (mode.ToLower().Equals("edit"))
                    {
                        // P8 documents use reservations; other repository types take the
                        // draft-and-checkout branch below.
                        if (repos.Type == "p8")
                        {
                            doc.getContentItem("current");
                            p = doc.getProperties();

                            // When docId is not the current version, the work moves to the id in
                            // the CurrentVersion property, and p is replaced too, so version
                            // numbers are read from the current version.
                            if (!doc.isCurrentVersion)
                            {
                                string currentVersion = (string)p["CurrentVersion"];

                                if (currentVersion != null)
                                {
                                    Item item = new Item("", currentVersion, repos);
                                    item.getContentItem("current");
                                    IDictionary<string, object> ip = item.getProperties();
                                    p = ip;
                                    doc = item;
                                }
                            }

                            // Example: properties showing major 0 and minor 1 (version 0.1) set
                            // isNewDoc to true, while 1.1 or 0.2 leave it false.
                            if (doc.isReservation)
                            {
                                isNewDoc = (Convert.ToInt64(p["MinorVersionNumber"]) == 1
                                        && Convert.ToInt64(p["MajorVersionNumber"]) == 0);

                                // The reservation item is built from the requested docId but
                                // shares the resolved VsId, and it loads the "reservation" content
                                // item.
                                Item rd = new Item("", docId, repos);
                                rd.VsId = doc.VsId;
                                rd.getContentItem("reservation");
                                IDictionary<string, object> resCreatorProperty = rd.getProperties();

                                // A missing Creator, or one that differs from userId ignoring
                                // case, leads to Checkout on the current-version item.
                                if (resCreatorProperty["Creator"] == null || !resCreatorProperty["Creator"].ToString().ToLower().Equals(userId.ToLower()))
                                {
                                    // reservation is created by different user, do check out
                                    doc.Checkout();
                                }

                                // The reservation's content is used only when it has a file name.
                                // In that case minorThreshold becomes 1, so the version-number
                                // test later needs minor > 1 rather than > 0.
                                if (rd.FileName != null)
                                {
                                    doc = rd;
                                    minorThreshold = 1;
                                    hasReservationContent = true;
                                }
                            }
                            else
                            {
                                // With no reservation yet, a fresh checkout is made.
                                doc.Checkout();
                                sLog.Debug("processAction - checked document out for 'edit' mode");
                            }
                        }
                        else
                        {
                            doc.getContentItem("current");
                            p = doc.getProperties();

                            // Order matters here: the draft is created first and then checked out.
                            doc.CreateDraft();
                            doc.Checkout();
                            sLog.Debug("processAction - checked document out for 'edit' mode");
                        }
                    }
                    else
                    {
                        // A null content item is requested in open mode, and nothing is checked
                        // out.
                        doc.getContentItem(null);
                        p = doc.getProperties();
                        sLog.Debug("processAction - gotten doc info for 'open' mode");
                    }
                }
                catch (Exception ex)
                {
                    // Any failure during lookup or checkout ends the action. ICN error number
                    // "1021" also adds the server's explanation to the message.
                    sLog.Error("processAction - " + ex.StackTrace);
                    string error = String.Format(global::EditClient.Properties.Resources.Error_Download_Document, doc.Name);
                    if (ex is ICNException && ((ICNException)ex).Number.Equals("1021"))
                    {
                        error = error + "\r\n" + ((ICNException)ex).Explanation;
                    }
                    msgDownLoadDOC.showErrorText(error, 5000);
                    msgDownLoadDOC.CloseMsgForm();
                    return;
                }

                //Check if executable file
                if ((doc.FileName != null) && (doc.FileName.IndexOf(".") > -1) && (ICNEditUtils.ExecutableExtention(doc.FileName)))
                {
                    // A name with a dot and an extension that ICNEditUtils.ExecutableExtention
                    // reports as executable is refused before anything is downloaded.
                    sLog.Error("processAction - executable file found, reject service.");
                    string errorText = String.Format(global::EditClient.Properties.Resources.Error_Executable_Document, doc.Name);
                    msgDownLoadDOC.showErrorText(errorText, 5000);
                    msgDownLoadDOC.CloseMsgForm();
                    return;
                }
                sLog.Debug("processAction - exit singleton lock");
            }


            // Raised after the lock is released; every path below lowers it again exactly once.
            Interlocked.Increment(ref mIsDownloadingCount);
            // A null result means a tracked copy was reused or the download failed before a final
            // name was chosen, so nothing new is recorded.
            string FileFullPath = getDocumentContent_CurrentVersion(doc, mode, hasReservationContent);
            if (FileFullPath != null)
            {
                sLog.Debug("processAction - FileFullPath=" + FileFullPath);
                bool needsMinor = false;
                // needsMinor stays false for every repository type except P8.
                if (repos.Type == "p8")
                {
                    // An explicit addAsMajorVersion wins: "false" in any case means minor, and any
                    // other value means major. Otherwise the version number decides. For example,
                    // minor 2 with no reservation content gives 2 > 0, which is true; minor 1 with
                    // reservation content gives 1 > 1, which is false.
                    if (addAsMajorVersion != null)
                    {
                        needsMinor = addAsMajorVersion.ToLower() == "false";
                    }
                    else
                    {
                        needsMinor = Convert.ToInt64(p["MinorVersionNumber"]) > minorThreshold;
                    }
                    sLog.Debug($"processAction - needsMinor={needsMinor}");
                }

                //Make sure this downloaded version is read only for 'open' mode.
                if (mode.ToLower().Equals("open"))
                {
                    // Only exact "open" (ignoring case) makes the copy read-only; handleEdit
                    // clears the flag after the application closes it.
                    FileAttributes attributes = File.GetAttributes(FileFullPath);
                    attributes |= FileAttributes.ReadOnly;
                    File.SetAttributes(FileFullPath, attributes);
                    sLog.Debug("processAction - set readonly for 'open' mode");
                }
                // Process-wide tracking list that is persisted to ".FileTracking.xml".
                FileTrackingXML fl = FileTrackingXML.Instance();
                DocumentINFO docInfo = new DocumentINFO();

                FileInfo fileInfo = new FileInfo(FileFullPath);

                docInfo.NavigatorURL = navigatorURL;
                docInfo.DesktopID = desktopId;
                docInfo.RepositoryID = repositoryId;
                docInfo.userID = userId;
                docInfo.DocId = doc.Id;
                docInfo.ClassName = doc.ClassName;
                docInfo.RepType = repos.Type;
                docInfo.DocVsId = doc.VsId;
                docInfo.DocName = doc.Name;
                docInfo.DocFileName = Path.GetFileName(FileFullPath);
                docInfo.DocOriginalFileName = doc.FileName;
                // Only the random folder's name is stored, not its full path; ICNEditUtils.DocPath
                // is used later to get the file path from the entry.
                docInfo.DocFolder = Directory.GetParent(FileFullPath).Name;
                docInfo.DocCreatedTime = fileInfo.CreationTime;
                // This write time and the SHA hash below are the baseline that handleEdit compares
                // against to decide whether the file was left unchanged.
                docInfo.DocLastModifiedTime = fileInfo.LastWriteTime;
                docInfo.DocMode = mode;
                docInfo.mimeType = doc.MimeType;

                // Insert a file check sum
                docInfo.checkSum = FileUtils.ComputeSHAHash(fileInfo);
                docInfo.needMinor = needsMinor;
                docInfo.processTime = DateTime.Now;
                docInfo.failureTimes = 0;

                // When true, handleEdit skips the cancel-checkout cleanup even if the file is
                // unchanged.
                docInfo.hasSavedContent = hasReservationContent;

                // The entry is saved before the file is launched, so it is on disk for the whole
                // time the editor may hold the file.
                fl.AddDocInfotoList(docInfo);
                fl.WriteXML(".FileTracking.xml");

                // The logged size is read again from the path that DocPath rebuilds from the
                // entry.
                sLog.DebugFormat("processAction - download complete. DocId={0}; DocVsId={1}; DocName={2}; DocOriginalFileName={3}; mimeType={4}; size={5}; DocFolder={6}; minorVersion={7};",
                                docInfo.DocId, docInfo.DocVsId, docInfo.DocName, docInfo.DocOriginalFileName, docInfo.mimeType, new System.IO.FileInfo(ICNEditUtils.DocPath(docInfo)).Length, docInfo.DocFolder, docInfo.needMinor);
                // Lowered before handleEdit, which can block for as long as the editor stays open.
                Interlocked.Decrement(ref mIsDownloadingCount);
                // With the static APITesting flag set, the file is downloaded and tracked but
                // never launched.
                if (!APITesting)
                    handleEdit(docInfo);
                else
                {
                    msgDownLoadDOC.CloseMsgForm();
                    return;
                }
            }
            else
            {
                // Balances the increment made before the download when no new file was produced.
                Interlocked.Decrement(ref mIsDownloadingCount);
            }
            sLog.Debug("processAction - exit");
        }

        /// <summary>
        /// navigatorURL, desktopId, userId and repositoryId select the connection and are copied
        /// into the tracking entry.
        /// </summary>
        public string navigatorURL { get; set; }

        public string desktopId { get; set; }

        public string repositoryId { get; set; }

        public string userId { get; set; }

        public string docId { get; set; }

        public string vsId { get; set; }

        /// <summary>
        /// Compared case-insensitively against "edit" and "open" here and in handleEdit.
        /// </summary>
        public string mode { get; set; }
        public string OSUserName { get; set; }
        public string addAsMajorVersion { get; set; }
        public static bool APITesting { get; set; }

        /// <summary>
        /// Either reuses an already tracked copy of the document, blocking in handleEdit until it
        /// is released, or downloads the content to a new random folder and renames it to the
        /// document's name. It returns the new file's path.
        /// </summary>
        public string getDocumentContent_CurrentVersion(Item doc, string mode, bool hasSavedContent)
        {
            sLog.Debug("getDocumentContent_CurrentVersion - enter");

            // On first use the edit folder is created and marked hidden.
            string EditFolder = ICNEditUtils.EditDocumentFolder();
            // If ICNEditFolder does not exit, then create it.
            if (!Directory.Exists(EditFolder))
            {
                Directory.CreateDirectory(EditFolder);
                FileAttributes attributes = File.GetAttributes(EditFolder);
                attributes |= FileAttributes.Hidden;
                File.SetAttributes(EditFolder, attributes);
            }

            // Stays null on the reuse path and on failures that occur before the final name is
            // built.
            string DocFullPath = null;

            // Search the existing doc in cache folder and matching docId.
            // IF doc exit in cache folder, either a plugin or clipboard scenario,
            // launch the doc directly using DocInfo.  
            DocumentINFO docInfo = ICNEditUtils.FindExistingDoc(doc);
            // A tracked copy is reused instead of being downloaded again. Only its processTime is
            // refreshed and saved, and handleEdit blocks here until that copy is closed. The count
            // is lowered while it blocks and raised again after, since the caller lowers it for
            // the null returned here.
            if (docInfo != null)
            {
                docInfo.processTime = DateTime.Now;
                FileTrackingXML fl = FileTrackingXML.Instance();
                fl.WriteXML(".FileTracking.xml");

                msgDownLoadDOC.CloseMsgForm();
                minusDownloadingCount();
                handleEdit(docInfo);
                Interlocked.Increment(ref mIsDownloadingCount);
            }
            else
            {
                try
                {
                    // This is the second increment for a fresh download; it is undone after the
                    // rename or in the catch block.
                    Interlocked.Increment(ref mIsDownloadingCount);

                    // Create a unique directory for this card.
                    string folderPath = ICNEditUtils.RandomFolderPath();
                    // New random folder names are drawn until an unused one is found. The content
                    // first goes to a random file name and is renamed to the document's name at
                    // the end.
                    while (Directory.Exists(folderPath))
                    {
                        folderPath = ICNEditUtils.RandomFolderPath();
                    }
                    Directory.CreateDirectory(folderPath);

                    string docFullPath = folderPath + Path.DirectorySeparatorChar + Path.GetRandomFileName();
                    sLog.Debug($"getDocumentContent_CurrentVersion - new file={docFullPath}");

                    System.IO.Stream fs = null;
                    // There are three fetches: "open" reads the content stream, edit with saved
                    // reservation content reads the reservation stream, and other edits read the
                    // content stream with a different first flag. The path is passed by ref, so
                    // the callee may change it.
                    if (mode.ToLower().Equals("open"))
                    {
                        fs = doc.GetContentStream(ref docFullPath, true, true);
                    }
                    else
                    {
                        if (hasSavedContent)
                        {
                            fs = doc.GetReservationContentStream(ref docFullPath, false);
                        }
                        else
                        {
                            fs = doc.GetContentStream(ref docFullPath, false, true);
                        }
                    }

                    // This is needed since this service use \r when printing progress.
                    Console.WriteLine();
                    sLog.Debug("getDocumentContent_CurrentVersion - Writing document content stream to " + docFullPath);
                    msgDownLoadDOC.setText(String.Format(global::EditClient.Properties.Resources.Message_Download_Document, doc.Name));

                    sLog.Debug("getDocumentContent_CurrentVersion - file total size=" + doc.DownLoadFileTotalSize);

                    // A known size drives a continuous progress bar. The content is then copied in
                    // 1 MiB chunks until Read returns 0; for example, a 2.5 MiB file takes reads
                    // of 1048576, 1048576 and 524288 bytes.
                    if (doc.DownLoadFileTotalSize > 0)
                    {
                        msgDownLoadDOC.setDownloadingProgressBarMaxSize((int)doc.DownLoadFileTotalSize);
                        msgDownLoadDOC.showDownloadingProgressBar(true);
                        msgDownLoadDOC.showUploadingProgressBar(false);
                        msgDownLoadDOC.setDownloadingProgressBarStyle(System.Windows.Forms.ProgressBarStyle.Continuous);
                        msgDownLoadDOC.Refresh();
                        startTimestamp = DateTime.Now;

                        byte[] buffer = new byte[1024 * 1024];
                        System.IO.FileStream fs1 = new System.IO.FileStream(docFullPath, System.IO.FileMode.Create);
                        int bytesRead;
                        int downLoadFileSize = 0;

                        while ((bytesRead = fs.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            fs1.Write(buffer, 0, bytesRead);
                            downLoadFileSize = downLoadFileSize + bytesRead;

                            msgDownLoadDOC.setDownloadingProgressBarValue((int)downLoadFileSize);
                        }

                        sLog.Debug("getDocumentContent_CurrentVersion - DownLoadFileSize=" + downLoadFileSize);

                        //Force a full message to display with progress bar closed at 100%
                        // This  is a workaround for a bug in handling the 100% case.

                        msgDownLoadDOC.setDownloadingProgressBarValue((int)downLoadFileSize - 1);
                        msgDownLoadDOC.setDownloadingProgressBarValue((int)downLoadFileSize);
                        fs1.Close();
                    }
                    else
                    {
                        // With a size of zero or an unknown size, an empty file is created and the
                        // stream is closed without being read.
                        sLog.Debug("getDocumentContent_CurrentVersion - DownLoadFileSize=0");
                        //to show small progress bar until file is downloaded and renamed correctly
                        msgDownLoadDOC.Refresh();

                        // Create a zero size doc.
                        System.IO.FileStream fs1 = new System.IO.FileStream(docFullPath, System.IO.FileMode.Create);
                        fs1.Close();
                    }
                    fs.Close();
                    // The final name is doc.Name made valid, with its own extension dropped when
                    // it matches doc.FileName's extension ignoring case, and then doc.FileName's
                    // extension appended. For example, Name "Report.DOCX" with FileName "a.docx"
                    // gives "Report.docx". An empty result becomes "NoName".
                    string newDocFileName = FileUtils.MakeValidFileName(doc.Name);

                    string newDocName = newDocFileName;
                    string extension = Path.GetExtension(doc.FileName);
                    // Remove doc.Name extension, if any.
                    if (Path.GetExtension(newDocFileName).Equals(extension, StringComparison.CurrentCultureIgnoreCase))
                    {
                        newDocName = Path.GetFileNameWithoutExtension(newDocFileName);
                    }

                    if (newDocName.Equals(""))
                    {
                        newDocName = "NoName";
                    }

                    DocFullPath = Path.Combine(folderPath, newDocName + extension);
                    // Paths up to 251 characters pass as they are. For example, a 260-character
                    // path gives tooLongLen 10, so 10 characters are cut from the name and the
                    // path becomes 250. If the name is not longer than the excess,
                    // PathTooLongException is thrown and caught below.
                    if (DocFullPath.Length > 251)
                    {
                        int len = DocFullPath.Length;
                        int tooLongLen = len - 250;//max path length
                        if (newDocName.Length > tooLongLen)
                        {
                            newDocName = newDocName.Substring(0, newDocName.Length - tooLongLen);
                        }
                        else
                        {
                            throw new PathTooLongException();
                        }
                        DocFullPath = Path.Combine(folderPath, newDocName + extension);
                    }

                    // Renames the downloaded temporary file to the document's name inside the same
                    // random folder.
                    File.Move(docFullPath, DocFullPath);

                    Interlocked.Decrement(ref mIsDownloadingCount);
                }
                catch (Exception ex)
                {
                    // Any failure lowers the counter and shows a download error; the method still
                    // returns the value DocFullPath had at that point.
                    sLog.Error("getDocumentContent_CurrentVersion - ");
                    sLog.Error(ex.StackTrace);
                    Interlocked.Decrement(ref mIsDownloadingCount);
                    msgDownLoadDOC.showErrorText(String.Format(global::EditClient.Properties.Resources.Error_Download_Document, doc.Name), 5000);
                }
            }

            sLog.Debug("getDocumentContent_CurrentVersion - exit");
            return DocFullPath;
        }

        /**
         * Handle the situation after file is launched and closed.
         */
        private void handleEdit(DocumentINFO docInfo)
        {
            sLog.Debug("handleEdit - enter");
            // The path is rebuilt from the tracking entry; if the file is gone, nothing is
            // launched.
            string fileName = ICNEditUtils.DocPath(docInfo);

            if (!File.Exists(fileName))
            {
                return;
            }

            // A file that is already in use before launch is marked locked and opened again, with
            // no wait and no cleanup afterwards.
            if (FileUtils.IsFileInUse(fileName))
            {
                docInfo.locked = true;
                Process.Start(fileName);
            }
            else
            {
                Process.Start(fileName);

                bool isFileLocked = false;
                // Polls once a second, up to 300 times (about five minutes), for the launched
                // application to take the file. If it never does, the method returns without any
                // cleanup.
                for (int i = 0; i < 300; i++)
                {
                    Thread.Sleep(1000);
                    if (FileUtils.IsFileInUse(fileName))
                    {
                        docInfo.locked = true;
                        // release MsgForm as file is opened
                        msgDownLoadDOC.CloseMsgForm();

                        // set marker to indicate we've detected the file is in use
                        // no need to enter while loop below
                        isFileLocked = true;

                        if (isNewDoc)
                        {
                            // When open a new doc in edit mode, set DocMode to saved and launch the printed saved card 
                            // in ICN when app exits.
                            // the reason is that workflow is only activated after click 'Save' button in P8. 
                            // So if we checkin a new doc which is still under creating mode in P8, after edit,
                            // later clicking 'Save' button will lead to a workflow related error.
                            // therefore, when closing a new doc, do not check in, then print saved card.

                            docInfo.DocMode = "saved";
                            FileTrackingXML fltmp = FileTrackingXML.Instance();
                            fltmp.WriteXML(".FileTracking.xml");
                        }
                        break;
                    }

                    // If 3 sec passed, release MsgForm
                    TimeSpan duration = DateTime.Now - startTimestamp;
                    // Closes the progress form 3 seconds after startTimestamp even if the file has
                    // not been taken yet.
                    if (duration.TotalSeconds > 3)
                    {
                        msgDownLoadDOC.CloseMsgForm();
                    }
                }
                // After the file was seen in use, this waits with no time limit, polling each
                // second, until it is released.
                if (isFileLocked)
                {
                    while (FileUtils.IsFileInUse(fileName))
                    {
                        Thread.Sleep(1000);
                    }

                    sLog.Debug("handleEdit - file open can be detected and application has exited");

                    // Holds the entry's monitor while the tracking list is updated and saved.
                    lock (docInfo)
                    {
                        try
                        {
                            FileTrackingXML fl = FileTrackingXML.Instance();
                            if (mode.ToLower().Equals("edit"))
                            {
                                DateTime lastModifiedTime = File.GetLastWriteTime(fileName);
                                string checkSum = FileUtils.ComputeSHAHash(new System.IO.FileInfo(fileName));
                                // The file counts as unchanged when either the write time or the
                                // SHA hash matches the baseline; for example, an editor that saves
                                // identical bytes changes the time but not the hash. Reservations
                                // that had saved content are never cleaned up here.
                                if ((lastModifiedTime.Equals(docInfo.DocLastModifiedTime) || checkSum.Equals(docInfo.checkSum)) && !docInfo.hasSavedContent)
                                {
                                    // documen checkout click 'Cancel Checkout' button
                                    sLog.Debug("handleEdit - cancel checkout");
                                    // CM documents have their draft saved back instead of the
                                    // checkout being cancelled; all other repository types cancel
                                    // the checkout.
                                    if (docInfo.RepType == "cm")
                                    {
                                        // For CM doc, need to save draft content back without cancel checkout.
                                        // Otherwise, releasing draft content will set reservation_id=null in CMDBMan.
                                        // In consequence, click 'Edit' on updated card to open the doc will cause
                                        // 409 error since each time edit will use reservation api and reservation_id=null
                                        // is dup with existing record in xml.
                                        ICNEditUtils.SaveDraftBackToDocument(docInfo);
                                    }
                                    else
                                    {
                                        ICNEditUtils.CancelCheckout(docInfo);
                                    }

                                    // remove the document in Edit folder if exists
                                    sLog.Debug("handleEdit - delete document");
                                    try
                                    {
                                        // Deletes the whole random folder, not just the file.
                                        System.IO.Directory.Delete(Path.GetDirectoryName(fileName), true);
                                    }
                                    catch (Exception e)
                                    {
                                        // If the delete fails, the entry is kept, marked "delete"
                                        // and saved so it can be removed later.
                                        docInfo.DocMode = "delete";
                                        sLog.Debug("handleEdit - Document delete failed, mark as delete and delete later.");
                                        sLog.Debug("handleEdit -" + e.StackTrace);
                                        fl.WriteXML(".FileTracking.xml");
                                    }

                                    // The entry is dropped from the tracking list and saved only
                                    // once the folder is really gone.
                                    if (!Directory.Exists(Path.GetDirectoryName(fileName)))
                                    {
                                        fl.RemoveDocInfofromList(docInfo);
                                        sLog.Debug("handleEdit - document deleted, removing document from XML");
                                        fl.WriteXML(".FileTracking.xml");
                                    }
                                }
                            }
                            else if (mode.ToLower().Equals("open"))
                            {
                                // Remove the readonly. Doc file is deleted with other docs together 
                                // when service start.
                                sLog.Debug("handleEdit - remove readonly");
                                // In open mode only the read-only flag is cleared; the copy and
                                // its entry stay where they are.
                                System.IO.File.SetAttributes(fileName, File.GetAttributes(fileName) & ~FileAttributes.ReadOnly);
                            }
                        }
                        catch (Exception e)
                        {
                            // Cleanup errors are only logged; the entry stays as it was last
                            // saved.
                            sLog.Error("handleEdit - " + e.StackTrace);
                        }
                    }//end lock docInfo

                }
            }
            sLog.Debug("handleEdit - exit");
        }
    }
}
