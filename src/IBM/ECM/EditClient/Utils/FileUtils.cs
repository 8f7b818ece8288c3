using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Diagnostics;

namespace IBM.ECM.EditClient.Utils
{
    /// <summary>
    /// Contains file utilities.
    /// </summary>
    public class FileUtils
    {
        private static readonly log4net.ILog sLog = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Check if a file is in use or not
        /// </summary>
        /// <param name="FileFullPath">file name to check</param>
        /// <returns>true: the file is in use; false, the file is not in use</returns>
        public static bool IsFileInUse(string FileFullPath)
        {
            sLog.Debug("IsFileInUse - enter");
            bool isLocked = false;

            FileStream localFile = null;
            try
            {
                // if I don't check file exists, I cannot get exception from File.Open.
                if (File.Exists(FileFullPath))
                {
                    // Opening with FileShare.None fails whenever any other handle is open on the
                    // file, for reading or writing, so any open handle counts as in use.
                    localFile = new FileStream(FileFullPath, FileMode.Open, FileAccess.Read, FileShare.None);
                }
            }
            catch
            {
                // Every exception lands here, including access denied or a bad path, so those also
                // report the file as in use.
                isLocked = true;
            }
            finally
            {
                if (localFile != null)
                {
                    localFile.Close();
                }
            }

            sLog.Debug("IsFileInUse - file path=" + FileFullPath);
            sLog.Debug("IsFileInUse - exit with return=" + isLocked);

            return isLocked;
        }

        /// <summary>
        /// Compute the SHA256 hash of a file
        /// </summary>
        /// <param name="file">FileInfo</param>
        /// <returns>SHA256</returns>
        public static string ComputeSHAHash(System.IO.FileInfo file)
        {
            using (SHA256 sha = new SHA256CryptoServiceProvider())
            {
                try
                {
                    return GetSHAHash(sha, file);
                }
                catch (Exception exc)
                {
                    // The first attempt can fail when another process holds the file open; copying
                    // it to a temp file and hashing the copy gives the same digest.
                    sLog.DebugFormat("Could not get SHA256 from file {0}. The error was: {1}. Will try copying it to temp.", file.FullName, exc.Message);
                    var tempFileName = (string)null;
                    try
                    {
                        // GetTempFileName creates an empty file, so the copy below must pass
                        // overwrite true or it would fail on the existing file.
                        tempFileName = Path.GetTempFileName();
                        var tempFile = file.CopyTo(tempFileName, true);
                        return GetSHAHash(sha, tempFile);
                    }
                    finally
                    {
                        // The temp copy is removed whether hashing succeeded or threw; a failed
                        // delete is ignored so it cannot hide the hash result or the original
                        // error.
                        if (!string.IsNullOrEmpty(tempFileName) && File.Exists(tempFileName))
                        {
                            try { File.Delete(tempFileName); }
                            catch { }
                        }
                    }
                }
            }
        }

        private static string GetSHAHash(SHA256 sha, System.IO.FileInfo file)
        {
            using (FileStream fs = file.OpenRead())
            {
                // The digest is 32 bytes, giving a 64-character lowercase hex string, two
                // characters per byte via "x2".
                byte[] result = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < result.Length; i++)
                {
                    sb.Append(result[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Remove invalid characters in file name
        /// </summary>
        /// <param name="name">File name</param>
        /// <returns>File name without invalid characters</returns>
        public static string MakeValidFileName(string name)
        {
            StringBuilder sb = new StringBuilder();
            // Only characters that are invalid in a file name are dropped and nothing is put in
            // their place, so a name made only of them comes back empty.
            char[] invalid = Path.GetInvalidFileNameChars();

            foreach (char c in name)
            {
                if (!invalid.Contains(c))
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        public static void LaunchFile(string filePath)
        {
            Process p = new Process();
            p.StartInfo.FileName = filePath;
            p.StartInfo.UseShellExecute = true; // UseShellExecute needs to be set according to MSDN for the "edit" verb to work
            // The edit verb is used only when the file's registered verbs include it; otherwise
            // Verb stays unset and the shell's default action runs.
            var verbs = p.StartInfo.Verbs;
            if (verbs != null && Array.Exists(verbs,  element => element == "edit"))
            {
                // Use "edit" verb for documents that have one
                p.StartInfo.Verb = "edit";
            }
            p.Start();
        }
    }
}
