/*
 * Keeps one shared object that holds desktop entries and per-URL cleanup intervals, saves it as an
 * indented XML file with DataContractSerializer, and keeps logged-in Desktop sessions in memory.
 * Instance() builds it on first use by reading the file, and LoadXML writes the file first if the
 * default one is missing. The add, remove and update methods change the lists in memory under one
 * static lock. WriteXML then saves them through a temp file that is moved into place and marked
 * hidden. ConfigureDesktopAndLogin reuses a cached session for each DesktopINFO key and logs in
 * outside the lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using IBM.ECM.EditClient.Utils;
using IBM.ECM.NavigatorNet.Model;
using log4net;

namespace IBM.ECM.EditClient.XML
{
    /// <summary>
    /// IsReference makes the serializer write shared objects once with ids and refer back to them,
    /// instead of copying them at every place they appear.
    /// </summary>
    [DataContract(IsReference = true)]
    public sealed class DesktopXML
    {
        #region members

        /// <summary>
        /// One lock guards creating the singleton, changing the lists, reading and writing the
        /// file, and the session cache. Monitor locks are re-entrant, so Instance can hold this
        /// lock while LoadXML, and WriteXML inside it, take it again on the same thread.
        /// </summary>
        private static readonly object _SingletonLock = new object();

        /// <summary>
        /// Logger named after this class, found through reflection on the static initializer's
        /// declaring type.
        /// </summary>
        private static readonly ILog sLog = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly DataContractSerializer sDataSerializer = new DataContractSerializer(typeof(DesktopXML));

        /// <summary>
        /// This name is joined to the edit folder or the temp folder. WriteXML also sets the Hidden
        /// attribute on the saved file.
        /// </summary>
        private const string XmlFileName = ".Desktop.xml";

        private static DesktopXML _instance = null;

        private List<DesktopINFO> mDesktopINFOList;
        private List<CleanupIntervalINFO> mCleanupIntervalINFOList;
        /// <summary>
        /// This field has no DataMember, so sessions are never written to disk. After
        /// deserialization it starts as null and is created when first needed. Lookups use whatever
        /// equality DesktopINFO defines.
        /// </summary>
        private Dictionary<DesktopINFO, Desktop> mDesktopConnection;
        #endregion
        #region constructors/destructors
        private DesktopXML()
        {
        }
        #endregion
        #region XML properties

        ///<summary> 
        /// Get and Set DesktopINFOList
        ///</summary>
        [DataMember]
        public List<DesktopINFO> DesktopINFOList
        {
            get
            {
                // The list is created on demand, so callers and the serializer get an empty list
                // rather than null, even when the XML had no such element.
                if (mDesktopINFOList == null)
                {
                    mDesktopINFOList = new List<DesktopINFO>();
                }
                return mDesktopINFOList;
            }
            set
            {
                mDesktopINFOList = value;
            }
        }

        ///<summary> 
        /// Get and Set CleanupIntervalINFOList
        ///</summary>
        [DataMember]
        public List<CleanupIntervalINFO> CleanupIntervalINFOList
        {
            get
            {
                // Same on-demand creation as DesktopINFOList.
                if (mCleanupIntervalINFOList == null)
                {
                    mCleanupIntervalINFOList = new List<CleanupIntervalINFO>();
                }
                return mCleanupIntervalINFOList;
            }
            set
            {
                mCleanupIntervalINFOList = value;
            }
        }

        #endregion
        #region public methods
        /// <summary>
        /// Singleton accessor
        /// </summary>
        /// <returns>DesktopXML class instance</returns>
        public static DesktopXML Instance()
        {
            //thread safety to ensure one instance.
            if (_instance == null)
            {
                lock (_SingletonLock)
                {
                    if (_instance == null)
                    {
                        // The new object is only used to call LoadXML. The instance kept is the
                        // object deserialized from the file, not the one constructed here.
                        _instance = new DesktopXML().LoadXML(XmlFileName);
                    }
                }
            }

            return _instance;
        }

        public void RemoveDesktopInfofromList(DesktopINFO desktopInfo)
        {
            // If the list was never created, there is nothing to remove.
            if (mDesktopINFOList == null)
                return;
            // The singleton lock is the one WriteXML and LatestDesktopXML hold, so the list does
            // not change while it is saved or replaced.
            lock (_SingletonLock)
            {
                mDesktopINFOList.Remove(desktopInfo);
            }
        }
        public void AddDesktopInfotoList(DesktopINFO desktopInfo)
        {
            if (mDesktopINFOList == null)
            {
                mDesktopINFOList = new List<DesktopINFO>();
            }
            lock (_SingletonLock)
            {
                mDesktopINFOList.Add(desktopInfo);
            }
        }
        /// <summary>
        /// Works on the singleton, not on this, and saves to disk on every call. For example, if a
        /// URL already has interval "10" and the call passes "30", that entry is changed in place.
        /// A URL not yet present gets a new entry.
        /// </summary>
        public void UpdateCleanupIntervalConfig(string NavigatorURL, string interval)
        {
            CleanupIntervalINFO cleanupIntervalConfig = new CleanupIntervalINFO();
            cleanupIntervalConfig.NavigatorURL = NavigatorURL;
            cleanupIntervalConfig.Interval = interval;
            //update cleanup interval time onto disk
            CleanupIntervalINFO temp = _instance.CleanupIntervalINFOList.Find(delegate (CleanupIntervalINFO member)
            {
                // Matching is an exact, case-sensitive string comparison of the URL.
                if (member.NavigatorURL.Equals(cleanupIntervalConfig.NavigatorURL))
                    return true;
                return false;
            });
            if (temp == null)
            {
                _instance.AddCleanupIntervalInfotoList(cleanupIntervalConfig);
            }
            else
            {
                // Only the interval really changes, because the URL already matched.
                temp.NavigatorURL = cleanupIntervalConfig.NavigatorURL;
                temp.Interval = cleanupIntervalConfig.Interval;
            }
            _instance.WriteXML(XmlFileName);
        }
        public void AddCleanupIntervalInfotoList(CleanupIntervalINFO cleanupIntervalInfo)
        {
            if (mCleanupIntervalINFOList == null)
                mCleanupIntervalINFOList = new List<CleanupIntervalINFO>();
            lock (_SingletonLock)
            {
                mCleanupIntervalINFOList.Add(cleanupIntervalInfo);
            }
        }
        /// <summary>
        /// Any exception is logged and swallowed, so the caller is never told when a save failed.
        /// </summary>
        public void WriteXML(String xml = XmlFileName)
        {
            sLog.Debug("WriteXML - enter");
            lock (_SingletonLock)
            {
                try
                {
                    // serialize app to disk
                    string mCEICNUIFolder = ICNEditUtils.ICNEditFolder();
                    // Falls back to the system temp folder when the edit folder is null, blank or
                    // missing. LoadXML uses the same rule, so both find the same file.
                    if (mCEICNUIFolder == null || mCEICNUIFolder.Trim().Length == 0 || !Directory.Exists(mCEICNUIFolder))
                    {
                        mCEICNUIFolder = Path.GetTempPath();
                    }
                    String xmlFileName = Path.Combine(mCEICNUIFolder, xml);
                    // The temp file sits in the same folder as the target, so the later move stays
                    // within one directory. A half-written file never takes the real name.
                    String xmlFileTempName = Path.Combine(mCEICNUIFolder, Path.GetRandomFileName());
                    sLog.Debug("WriteXML - XML file is " + xmlFileName);
                    sLog.Debug("WriteXML - temp file is " + xmlFileTempName);
                    using (FileStream fs = new FileStream(xmlFileTempName, FileMode.Create))
                    {
                        sLog.Debug("WriteXML - created file stream");

                        using (StreamWriter sw = new StreamWriter(fs))
                        {
                            sLog.Debug("WriteXML - created stream writer");

                            using (XmlTextWriter w = new XmlTextWriter(sw))
                            {
                                sLog.Debug("WriteXML - created xml text writer");
                                w.Formatting = Formatting.Indented;
                                // Serializes this whole object. The getters create empty lists for
                                // any that are null.
                                sDataSerializer.WriteObject(w, this);
                                w.Flush();
                                w.Close();
                            }
                        }
                    }
                    if (File.Exists(xmlFileName))
                    {
                        // delete old xml file
                        sLog.Debug("WriteXML - remove old XML file");
                        // The old file was marked hidden. Resetting it to Normal clears any
                        // read-only flag that would make Delete fail.
                        File.SetAttributes(xmlFileName, FileAttributes.Normal);
                        File.Delete(xmlFileName);
                    }
                    // move xml temp file to final name
                    sLog.Debug("WriteXML - move temp file to XML file");
                    // File.Move throws if the target exists, which is why the old file is deleted
                    // first.
                    File.Move(xmlFileTempName, xmlFileName);
                    FileInfo xmlFileInfo = new FileInfo(xmlFileName);
                    // Hides the file by adding the flag to its existing attributes.
                    xmlFileInfo.Attributes |= FileAttributes.Hidden;
                }
                catch (Exception e)
                {
                    sLog.Error("Error serializing application", e);
                }
            }
            sLog.Debug("WriteXML - exit");
        }
        /// <summary>
        /// Returns a freshly deserialized object and does not fill this one. Unlike WriteXML, it
        /// lets read and parse errors propagate.
        /// </summary>
        private DesktopXML LoadXML(String xml = XmlFileName)
        {
            lock (_SingletonLock)
            {
                sLog.Debug("LoadXML - enter");
                string mCEICNUIFolder = ICNEditUtils.ICNEditFolder();
                if (mCEICNUIFolder == null || mCEICNUIFolder.Trim().Length == 0 || !Directory.Exists(mCEICNUIFolder))
                {
                    mCEICNUIFolder = Path.GetTempPath();
                }
                String xmlFileName = Path.Combine(mCEICNUIFolder, xml);
                sLog.Debug("LoadXML - XML file is " + xmlFileName);
                if (!File.Exists(xmlFileName))
                {
                    // Only the default file is created when missing, by saving the current object.
                    // Any other name that is missing raises FileNotFoundException.
                    if (xml.Equals(XmlFileName))
                        WriteXML(XmlFileName);
                    else
                        throw new FileNotFoundException("xml file " + xml + " cannot be found!");
                }
                using (FileStream fs = new FileStream(xmlFileName, FileMode.Open))
                {
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        using (XmlTextReader r = new XmlTextReader(sr))
                        {
                            // DTDs are refused and no resolver is set, so external entities in the
                            // file are never fetched.
                            r.DtdProcessing = DtdProcessing.Prohibit;
                            r.XmlResolver = null;
                            DesktopXML info = (DesktopXML)sDataSerializer.ReadObject(r);
                            sLog.Debug("Loaded File Tracking XML");
                            return info;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Only DesktopINFOList is replaced from disk. Cleanup intervals and cached sessions stay
        /// as they are in memory.
        /// </summary>
        public void LatestDesktopXML(String xml = XmlFileName)
        {
            lock (_SingletonLock)
            {
                DesktopXML desktopXml = LoadXML(xml);
                this.DesktopINFOList = desktopXml.DesktopINFOList;
            }
        }
        public Desktop loadDesktop(DesktopINFO desktopInfo)
        {
            // Always returns null; nothing is loaded.
            Desktop desktop = null;
            return desktop;
        }
        public Desktop ConfigureDesktopAndLogin(DesktopINFO desktopInfo)
        {
            //to avoid desktop creation for multiple same request
            Desktop desktop = null;
            lock (_SingletonLock)
            {
                // The dictionary is created on the first call. That first call skips the lookup
                // because the dictionary is known to be empty.
                if (mDesktopConnection == null)
                {
                    mDesktopConnection = new Dictionary<DesktopINFO, Desktop>();
                }
                else
                {
                    mDesktopConnection.TryGetValue(desktopInfo, out desktop);
                }
                if (desktop == null)
                {
                    // A new desktop gets its URL and desktop id from the entry, but it is cached
                    // only after it connects.
                    desktop = new Desktop(null);
                    desktop.ServiceURL = desktopInfo.NavigatorURL;
                    desktop.DesktopName = desktopInfo.DesktopId;
                }
                else
                {
                    sLog.DebugFormat("Fetched desktop session");
                }
            }
            // Login runs outside the lock. Two calls for the same key can both get here, and the
            // later one's session is the one left in the cache.
            if (!desktop.IsConnected())
            {
                sLog.DebugFormat("Login to desktop {0} is required.", desktop.DesktopName);
                // Tries LoadDesktop with the entry's credentials first. If that does not connect,
                // it tries Logon with the username and password the desktop object itself holds.
                desktop.LoadDesktop(null, desktopInfo.UserName, desktopInfo.Password);
                if (!desktop.IsConnected())
                {
                    sLog.DebugFormat("Desktop {0} is not connected, logon directly. ", desktop.DesktopName);
                    desktop.Logon(desktop.username, desktop.password);
                }
            }
            if (!desktop.IsConnected())
            {
                // A desktop that fails to connect is never cached, so the next call starts over
                // with a new one.
                throw new InvalidOperationException("Could not login to desktop: " + desktop.DesktopName);
            }
            // The connected session is cached, under the same lock as the lookup above.
            lock (_SingletonLock)
            {
                // Overwrites any session another call stored for this key while this one was
                // logging in.
                if (mDesktopConnection.ContainsKey(desktopInfo))
                {
                    mDesktopConnection[desktopInfo] = desktop;
                }
                else
                {
                    mDesktopConnection.Add(desktopInfo, desktop);
                }
            }
            return desktop;
        }
        #endregion
    }
}
