/*
 * Runs a background loop, once a second until MainAppContext.IsExiting, over the documents tracked
 * by the FileTrackingXML singleton. On each pass it uploads local files whose content or mode
 * changed and reschedules failed uploads with growing delays. It deletes document folders that
 * have expired or are marked "delete", drops entries whose folders are gone, and writes
 * ".FileTracking.xml" after each change. Each document is handled while holding
 * ICNEditUtils._SingletonLock, and processTime adjustments hold a lock on the DocumentINFO itself.
 * Setting the static IsTempFilesCleanedImmediately flag starts a one-time purge. That purge maps
 * every subfolder of the edit folder, marks those that belong to tracked documents, deletes the
 * tracked ones through the expiry check, then deletes the rest in DeleteUnIndexedFolderFiles.
 */
using IBM.ECM.EditClient.Utils;
using IBM.ECM.EditClient.XML;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;

/// <summary>
/// This class is for ICN Navigator edit Clean Program
/// </summary>

namespace IBM.ECM.EditClient.Daemon
{
    /// <summary>
    /// ICN Temp Files Clean Program
    /// </summary>
    public class ICNTempFilesCleanProgram
    {
        //Setting up the logging
        private static readonly ILog sLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Holds the daemon thread; each StartDaemon call replaces this reference and starts
        /// another loop.
        /// </summary>
        private static Thread sCleanThread = null;

        /// <summary>
        /// Cached edit folder path, re-read at the start of every pass and filled on demand by
        /// DeleteUnIndexedFolderFiles when still empty.
        /// </summary>
        private static string editFolder = null;

        // if true - files need to be deleted directly.
        public static bool IsTempFilesCleanedImmediately = false;

        /// <summary>
        /// Static function to start the daemon to clean the temp files
        /// </summary>
        public static void StartDaemon()
        {
            sCleanThread = new Thread(new ThreadStart(GoThroughAllReservedFiles));
            // A background thread does not keep the process alive at exit, and copying both
            // cultures makes the worker format and load resources like the starting thread.
            sCleanThread.IsBackground = true;
            sCleanThread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            sCleanThread.CurrentCulture = Thread.CurrentThread.CurrentCulture;
            sCleanThread.Start();
        }
        /// <summary>
        /// Deletes each immediate subfolder of the edit folder unless the map holds true for its
        /// path. A folder missing from the map is deleted as well: with map {A: true, B: false} and
        /// folders A, B and C, only B and C are removed.
        /// </summary>
        private static void DeleteUnIndexedFolderFiles(Dictionary<string, bool> unindexedFolderFiles)
        {
            if (unindexedFolderFiles == null) return;
            if (String.IsNullOrEmpty(editFolder)) editFolder = ICNEditUtils.EditDocumentFolder();
            string folderPath = editFolder;
            if (Directory.Exists(folderPath))
            {
                string[] folderinfolderEntries = Directory.GetDirectories(folderPath);
                if (folderinfolderEntries.Length > 0)
                {
                    for (int i = 0; i < folderinfolderEntries.Length; i++)
                    {
                        if (unindexedFolderFiles.ContainsKey(folderinfolderEntries[i]) && unindexedFolderFiles[folderinfolderEntries[i]]) continue;
                        DirectoryInfo folderinfolder = new DirectoryInfo(folderinfolderEntries[i]);
                        try
                        {
                            FileInfo[] Files = folderinfolder.GetFiles();
                            for (int j = 0; j < Files.Length; j++)
                            {
                                // Clearing the attributes first lets read-only or hidden files be
                                // deleted.
                                Files[j].Attributes = FileAttributes.Normal;
                                Files[j].Delete();
                            }
                            // Removes only the ReadOnly bit before the non-recursive Delete. That
                            // Delete throws if any subfolder or undeleted file remains, and the
                            // catch below just logs it.
                            folderinfolder.Attributes = folderinfolder.Attributes & ~FileAttributes.ReadOnly;
                            folderinfolder.Delete();
                        }
                        catch
                        {
                            // A failure on one folder is logged at debug level and the loop moves
                            // on to the next folder.
                            sLog.DebugFormat("fail to delete folder: {0}, and documents within the folder", folderinfolderEntries[i]);
                        }
                    }
                }
            }
        }
        private static void GoThroughAllReservedFiles()
        {
            // Holds the object actually entered, so Monitor.Exit in the finally releases that same
            // object.
            object _singletonLock = null;
            sLog.Debug("GoThroughAllReservedFiles - enter");
            FileTrackingXML fileTrackingXML_Inst = FileTrackingXML.Instance();
            int tracktingchangedTimes = 0;
            Dictionary<string, bool> unindexedFolderfiles = null;
            while (!global::EditClient.MainAppContext.IsExiting)
            {
                // Only when the EditClientDev variable is exactly "true" (case-sensitive) is
                // LatestTrackingXML called, on every tenth pass, about every ten seconds plus
                // processing time.
                string _EditClientDev = Environment.GetEnvironmentVariable("EditClientDev");
                if ("true".Equals(_EditClientDev))
                {
                    tracktingchangedTimes++;
                    if (tracktingchangedTimes % 10 == 0)
                    {
                        fileTrackingXML_Inst.LatestTrackingXML(".FileTracking.xml");
                        tracktingchangedTimes = 0;
                    }
                }
                editFolder = ICNEditUtils.EditDocumentFolder();
                // Sets up the purge by mapping every subfolder to false. A missing or empty edit
                // folder clears the flag at once, since there is nothing to purge.
                if (IsTempFilesCleanedImmediately)
                {
                    if (Directory.Exists(editFolder))
                    {
                        String[] folderinfolderEntries = Directory.GetDirectories(editFolder);
                        if (folderinfolderEntries.Length > 0)
                        {
                            unindexedFolderfiles = new Dictionary<string, bool>();
                            for (int i = 0; i < folderinfolderEntries.Length; i++)
                            {
                                unindexedFolderfiles.Add(folderinfolderEntries[i], false);
                            }
                        }
                        else
                        {
                            IsTempFilesCleanedImmediately = false;
                        }
                    }
                    else
                    {
                        IsTempFilesCleanedImmediately = false;
                    }
                }
                // Counted once; both loops below run from the highest index down, so removing the
                // current entry from the list leaves the entries still to be visited at their
                // indices.
                int tempFileCount = fileTrackingXML_Inst.DocumentINFOList.Count;

                //keep updating processTime based on the LogonTime - if the client log on multiple repository to need to update multiple records.
                ICNLogonInfo loginStatusInfo = ICNLogonInfo.getInstance();
                // A Retry makes every tracked document due now and writes the XML once per entry.
                // Otherwise, a document whose repository logon (URL, desktop, user) is under five
                // minutes old has a future processTime pulled back to now. For example, a document
                // delayed thirty minutes by earlier failures is retried right after a fresh logon.
                if ((loginStatusInfo != null && !loginStatusInfo.isEmpty()) || global::EditClient.MainAppContext.Retry)
                {
                    for (int i = tempFileCount - 1; i >= 0; i--)
                    {
                        DocumentINFO documentINFO = fileTrackingXML_Inst.DocumentINFOList[i];
                        bool lockTaken = false;
                        try
                        {
                            // The lockTaken pattern lets the finally release the monitor only if
                            // it was actually acquired.
                            Monitor.Enter(documentINFO, ref lockTaken);
                            if (global::EditClient.MainAppContext.Retry)
                            {
                                documentINFO.processTime = DateTime.Now;
                                fileTrackingXML_Inst.WriteXML(".FileTracking.xml");
                            }
                            else
                            {
                                ICNLogonInfo.ICNLogonData repo = new ICNLogonInfo.ICNLogonData(documentINFO.NavigatorURL, documentINFO.DesktopID, documentINFO.userID);
                                DateTime logonTime = loginStatusInfo.getLogonTime(repo);
                                if (logonTime > DateTime.Now.AddMinutes(-5))
                                {
                                    if (documentINFO.processTime > DateTime.Now)
                                    {
                                        documentINFO.processTime = DateTime.Now;
                                        fileTrackingXML_Inst.WriteXML(".FileTracking.xml");
                                    }
                                }
                            }
                        }
                        finally
                        {
                            if (lockTaken) Monitor.Exit(documentINFO);
                        }
                    }
                    // Clearing the flag or the recorded logon times makes each Retry or logon
                    // bring documents forward only once.
                    if (global::EditClient.MainAppContext.Retry) global::EditClient.MainAppContext.Retry = false;
                    else loginStatusInfo.clearLogonTimes();
                }

                for (int i = tempFileCount - 1; i >= 0; i--)
                {
                    int docInfoIndex = i;
                    DocumentINFO docInfo = fileTrackingXML_Inst.DocumentINFOList[i];
                    sLog.Debug("There are " + tempFileCount + " Files. Process the " + docInfoIndex + " one. Id: " + docInfo.DocId); ;
                    // The document folder is editFolder/DocFolder, and the file path adds
                    // DocFileName to it.
                    String docfolderPath = editFolder + Path.DirectorySeparatorChar + docInfo.DocFolder;
                    String docfilePath = docfolderPath + Path.DirectorySeparatorChar + docInfo.DocFileName;
                    // Marking the folder true keeps DeleteUnIndexedFolderFiles away from it and
                    // makes it eligible for the purge branch of the expiry check below.
                    if (IsTempFilesCleanedImmediately)
                    {
                        if (unindexedFolderfiles != null && unindexedFolderfiles.ContainsKey(docfolderPath))
                            unindexedFolderfiles[docfolderPath] = true;
                    }

                    bool lockTaken = false;

                    try
                    {
                        // All per-document work runs under the shared singleton lock; the continue
                        // statements inside still pass through the finally, which releases it.
                        Monitor.Enter(_singletonLock = ICNEditUtils._SingletonLock, ref lockTaken);
                        sLog.Debug("GoThroughAllReservedFiles - enter singleton lock.");
                        try
                        {
                            if (editFolder == null || !Directory.Exists(editFolder))
                            {
                                sLog.Debug("GoThroughAllReservedFiles - editFolder does not exist. ignore all checkings.");
                                continue;
                            }
                            //Remove reservedFile from the list if the file is not under the monitor folder any more.
                            if (!Directory.Exists(docfolderPath) && Directory.Exists(editFolder))
                            {
                                sLog.Debug("GoThroughAllReservedFiles - document does not exist, remove it from XML");
                                sLog.DebugFormat("document information: filename = {0}, desktopID = {1}, repositoryID = {2}, document mimeType = {3}, CreatedTime = {4}, lastWriteTime = {5}", docInfo.DocFileName, docInfo.DesktopID, docInfo.RepositoryID, docInfo.mimeType, docInfo.DocCreatedTime.ToString(), docInfo.DocLastModifiedTime.ToString());
                                fileTrackingXML_Inst.RemoveDocInfofromList(docInfo);
                                fileTrackingXML_Inst.WriteXML(".FileTracking.xml");
                                continue;
                            }
                            //Processing time in order not to repeatedly upload the document in such as for copy failed exception.
                            try
                            {
                                sLog.Debug("Doc process time: " + docInfo.processTime);
                                // Documents whose processTime is still in the future, set by a
                                // back-off or a ten-day hold, are skipped by the upload check.
                                if (DateTime.Now >= docInfo.processTime)
                                {
                                    DateTime lastWriteTime = System.IO.File.GetLastWriteTime(docfilePath);
                                    String docPath = ICNEditUtils.DocPath(docInfo);
                                    // Because && binds tighter than ||, a file is a candidate when
                                    // its mode is "edit" or "saved" and its write time differs
                                    // from the recorded one, or when its mode is "saved" and the
                                    // file is not in use. Mode is compared case-insensitively
                                    // here.
                                    if ((docInfo.DocMode.ToLower().Equals("edit") || docInfo.DocMode.ToLower().Equals("saved")) && !(lastWriteTime.Equals(docInfo.DocLastModifiedTime)) || ((docInfo.DocMode.ToLower().Equals("saved") && !FileUtils.IsFileInUse(docPath))))
                                    {
                                        //check ChecSum value
                                        String checkSum = FileUtils.ComputeSHAHash(new FileInfo(docfilePath));
                                        // The mode is kept from before the upload so that it can
                                        // be compared with DocMode after UploadDocument returns.
                                        String mode = docInfo.DocMode;
                                        //if checkSum value for the current document is different to the one stored in TrackingXML.
                                        if (!checkSum.Equals(docInfo.checkSum) || ((docInfo.DocMode.ToLower().Equals("saved") && !FileUtils.IsFileInUse(docPath))))
                                        {
                                            sLog.Debug("GoThroughAllReservedFiles - document was changed, upload it. filename=" + docfilePath);
                                            sLog.DebugFormat("document information: filename = {0}, desktopID = {1}, repositoryID = {2}, document mimeType = {3}, CreatedTime = {4}, lastWriteTime = {5}", docInfo.DocFileName, docInfo.DesktopID, docInfo.RepositoryID, docInfo.mimeType, docInfo.DocCreatedTime.ToString(), docInfo.DocLastModifiedTime.ToString());
                                            // Changed content on a released "saved" document gives
                                            // SaveAndCLose, and changed content otherwise gives
                                            // Save. Unchanged content on a released "saved"
                                            // document gives Close.
                                            ICNEditUtils.SaveOrCLoseStatus saveOrClose = ICNEditUtils.SaveOrCLoseStatus.Save;
                                            if (!checkSum.Equals(docInfo.checkSum) && docInfo.DocMode.ToLower().Equals("saved") && !FileUtils.IsFileInUse(docPath))
                                            {
                                                saveOrClose = ICNEditUtils.SaveOrCLoseStatus.SaveAndCLose;
                                            }
                                            else if (!checkSum.Equals(docInfo.checkSum))
                                            {
                                                saveOrClose = ICNEditUtils.SaveOrCLoseStatus.Save;
                                            }
                                            else if (docInfo.DocMode.ToLower().Equals("saved") && !FileUtils.IsFileInUse(docPath))
                                            {
                                                saveOrClose = ICNEditUtils.SaveOrCLoseStatus.Close;
                                            }
                                            ICNEditUtils.UploadStatus status = ICNEditUtils.UploadDocument(docInfo, saveOrClose);
                                            sLog.Debug("GoThroughAllReservedFiles - upload status=" + status);
                                            switch (status)
                                            {
                                                // On success the stored time, checksum and
                                                // processTime catch up with the file, and the
                                                // failure count restarts at zero.
                                                case ICNEditUtils.UploadStatus.OK:
                                                    docInfo.DocLastModifiedTime = lastWriteTime;
                                                    docInfo.checkSum = checkSum;
                                                    docInfo.processTime = DateTime.Now;
                                                    docInfo.failureTimes = 0;
                                                    // The folder is removed when the upload moved the
                                                    // mode from "saved" to "edit", or when the document
                                                    // is locked, no longer in use and not "saved". These
                                                    // string checks are case-sensitive, unlike the ones
                                                    // above.
                                                    if ((mode.Equals("saved") && "edit".Equals(docInfo.DocMode)) || (docInfo.locked && !FileUtils.IsFileInUse(docPath) && !("saved".Equals(docInfo.DocMode))))
                                                    { //Delete the whole document UniqueUUID folder if the mode is save and close;
                                                        ICNEditUtils.CancelCheckout(docInfo);
                                                        try
                                                        {
                                                            Directory.Delete(Path.GetDirectoryName(docfilePath), true);
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // Marking the entry "delete" lets the expiry check
                                                            // further down retry the folder deletion.
                                                            docInfo.DocMode = "delete";
                                                            sLog.Debug("GoThroughAllReservedFiles - Document delete failed, mark as delete and delete later.");
                                                            sLog.Debug("GoThroughAllReservedFiles -" + ex.StackTrace);
                                                        }

                                                        // The entry is dropped only once the folder is
                                                        // really gone; the XML write after the switch
                                                        // persists it.
                                                        if (!Directory.Exists(Path.GetDirectoryName(docfilePath)))
                                                        {
                                                            fileTrackingXML_Inst.RemoveDocInfofromList(docInfo);
                                                            sLog.Debug("GoThroughAllReservedFiles - document deleted, removing document from XML");
                                                        }
                                                    }
                                                    break;
                                                case ICNEditUtils.UploadStatus.CopyFailedException:
                                                    // Each copy failure adds one to failureTimes and
                                                    // delays the retry by FILE_COPY_RETRY_SECONDS, until
                                                    // the count passes FILE_COPY_RETRY_MAX_TIMES. The
                                                    // count then stops rising, so the delay stays at
                                                    // failureTimes squared minutes; a count of 4, for
                                                    // example, gives 16 minutes.
                                                    if (docInfo.failureTimes > ICNEditUtils.FILE_COPY_RETRY_MAX_TIMES)
                                                    {
                                                        sLog.Debug("File copy - failureTimes is more  than " + ICNEditUtils.FILE_COPY_RETRY_MAX_TIMES + ": " + docInfo.failureTimes);
                                                        docInfo.processTime = DateTime.Now.AddMinutes(docInfo.failureTimes * docInfo.failureTimes); //Delay the processTime further for each failed process due to service interruption.
                                                    }
                                                    else
                                                    {
                                                        docInfo.failureTimes += 1;
                                                        sLog.Debug("DesktopUnableToConnect - failureTimes change to " + docInfo.failureTimes);
                                                        docInfo.processTime = DateTime.Now.AddSeconds(ICNEditUtils.FILE_COPY_RETRY_SECONDS);
                                                        sLog.Debug("DesktopUnableToConnect - docInfo.processTime change to " + docInfo.processTime);
                                                    }
                                                    break;
                                                case ICNEditUtils.UploadStatus.DesktopUnableToConnect:
                                                    // Connection failures keep counting, so the delay
                                                    // grows quadratically: 1 minute after the first, 4
                                                    // after the second, 9 after the third.
                                                    docInfo.failureTimes += 1;
                                                    sLog.Debug("DesktopUnableToConnect - failureTimes change to " + docInfo.failureTimes);
                                                    docInfo.processTime = DateTime.Now.AddMinutes(docInfo.failureTimes * docInfo.failureTimes); //Delay the processTime further for each failed process due to service interruption.
                                                    sLog.Debug("DesktopUnableToConnect - docInfo.processTime change to " + docInfo.processTime);
                                                    break;
                                                default:
                                                    // Any other status holds the document for ten days,
                                                    // which also lets the expiry check remove it
                                                    // meanwhile.
                                                    docInfo.processTime = DateTime.Now.AddDays(10); //The unexpected exception caused un-uploaded file expire for 10 days.
                                                    sLog.Debug("UnknownException - docInfo.processTime change to " + docInfo.processTime);
                                                    break;
                                            }
                                            // Written once per upload attempt, whatever the
                                            // status.
                                            fileTrackingXML_Inst.WriteXML(".FileTracking.xml");
                                        }
                                    }
                                }
                                else
                                {
                                    sLog.Debug("Document " + docInfo.DocFileName + " processTime is after now: " + docInfo.processTime);
                                }
                            }
                            catch (Exception)
                            {
                                // An exception in the upload path is logged, and the cleanup check
                                // below still runs for the document.
                                sLog.Error("Failed to uploading document with changes");
                            }
                            //Clean the document expire on the local system.
                            DesktopXML desktopXML_Inst = DesktopXML.Instance();

                            // Find returns the first interval whose NavigatorURL matches, or null
                            // when none does.
                            CleanupIntervalINFO cleanupIntervalINFO = desktopXML_Inst.CleanupIntervalINFOList.Find(delegate (CleanupIntervalINFO member)
                             {
                                 if (member.NavigatorURL.Equals(docInfo.NavigatorURL))
                                     return true;
                                 else
                                     return false;
                             });
                            int cleanUpInterval;
                            // The interval is in days, with 20 when no entry matches. A
                            // non-numeric Interval makes Int32.Parse throw into the outer catch,
                            // skipping cleanup for this document.
                            if (cleanupIntervalINFO == null)
                            {
                                cleanUpInterval = 20;
                            }
                            else
                            {
                                cleanUpInterval = Int32.Parse(cleanupIntervalINFO.Interval);
                            }
                            // Deletes when the mode is "delete", or when more whole days than the
                            // interval have passed since DocLastModifiedTime. With an interval of
                            // 20, for instance, 21 days deletes and exactly 20 does not. A marked
                            // folder during a purge is also deleted, provided no upload is in
                            // progress.
                            if ("delete".Equals(docInfo.DocMode) ||
                                ((((TimeSpan)(DateTime.Now - docInfo.DocLastModifiedTime)).TotalDays > cleanUpInterval)
                                 || (!ICNEditUtils.isUploading() && IsTempFilesCleanedImmediately && unindexedFolderfiles != null && unindexedFolderfiles.ContainsKey(docfolderPath) && unindexedFolderfiles[docfolderPath])))
                            {
                                sLog.Debug("GoThroughAllReservedFiles - document expired or mark delete, delete it. filename=" + docfilePath);
                                sLog.DebugFormat("document information: filename = {0}, desktopID = {1}, repositoryID = {2}, document mimeType = {3}, CreatedTime = {4}, lastWriteTime = {5}", docInfo.DocFileName, docInfo.DesktopID, docInfo.RepositoryID, docInfo.mimeType, docInfo.DocCreatedTime.ToString(), docInfo.DocLastModifiedTime.ToString());

                                //Document expired, delete it.
                                string[] files = Directory.GetFiles(docfolderPath);
                                // Each file is unmarked and deleted on its own, and failures are
                                // only logged. The non-recursive Directory.Delete then throws if
                                // anything remains, and the entry stays for the next pass.
                                if (files.Length > 0)
                                {
                                    for (int j = 0; j < files.Length; j++)
                                    {
                                        FileInfo file = new FileInfo(files[j]);
                                        file.Attributes = FileAttributes.Normal;

                                        try
                                        {
                                            File.Delete(files[j]);
                                        }
                                        catch (Exception)
                                        {
                                            sLog.DebugFormat("fail to delete file {0}", files[j]);
                                        }
                                    }
                                }
                                Directory.Delete(docfolderPath);
                                // The entry is removed only after the folder is confirmed gone.
                                if (!Directory.Exists(docfolderPath))
                                {
                                    fileTrackingXML_Inst.RemoveDocInfofromList(docInfo);
                                    fileTrackingXML_Inst.WriteXML(".FileTracking.xml");
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Catching here confines an error to one document, so the rest of the
                            // list is still processed.
                            sLog.Error("GoThroughAllReservedFiles - ");
                            sLog.Error(e.StackTrace);
                        }
                        sLog.Debug("GoThroughAllReservedFiles - exit singleton lock.");
                    }
                    finally
                    {
                        if (lockTaken) Monitor.Exit(_singletonLock);
                    }
                }

                // After the pass, untracked folders are deleted; then the map and the flag are
                // cleared, so one request purges only once.
                if (IsTempFilesCleanedImmediately && unindexedFolderfiles != null && unindexedFolderfiles.Count > 0)
                {
                    DeleteUnIndexedFolderFiles(unindexedFolderfiles);
                    unindexedFolderfiles.Clear();
                    IsTempFilesCleanedImmediately = false;
                }
                // Pauses one second between passes.
                Thread.Sleep(1000);
            }
        }
    }
}
