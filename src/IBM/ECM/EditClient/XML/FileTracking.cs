using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using log4net;
using System.IO;
using IBM.ECM.EditClient.Utils;

namespace IBM.ECM.EditClient.XML
{
    /// <summary>
    /// IsReference keeps object identity in the XML, so a DocumentINFO referenced twice is written
    /// once and restored as a single shared instance.
    /// </summary>
    [DataContract(IsReference = true)]
    public class DocumentINFO
    {
        /// <summary>
        /// Folder that the document is stored
        /// </summary>
        [DataMember]
        public string DocFolder { get; set; }

        /// <summary>
        /// name
        /// </summary>
        [DataMember]
        public string DocName { get; set; }

        /// <summary>
        /// repository type
        /// </summary>        
        [DataMember]
        public string RepType { get; set; }

        /// <summary>
        /// file name of document
        /// </summary>
        [DataMember]
        public string DocFileName { get; set; }             

        /// <summary>
        /// ori file name of document
        /// </summary>
        [DataMember]
        public string DocOriginalFileName { get; set; }

        /// <summary>
        /// repository identifier
        /// </summary>
        [DataMember]
        public string RepositoryID { get; set; }

        /// <summary>
        /// primary desktop URL
        /// </summary>
        [DataMember]
        public string DesktopURL { get; set; }

        /// <summary>
        /// open mode
        /// </summary>
        [DataMember]
        public string DocMode { get; set; }

        /// <summary>
        /// classname of document
        /// </summary>
        [DataMember]
        public string ClassName { get; set; }

        /// <summary>
        /// use major version or minor version
        /// </summary>
        [DataMember]
        public bool needMinor { get; set; }

        /// <summary>
        /// mime type of document
        /// </summary>
        [DataMember]
        public string mimeType { get; set; }

        /// <summary>
        /// Navigator URL
        /// </summary>
        [DataMember]
        public string NavigatorURL { get; set; }

        /// <summary>
        /// desktop identifier
        /// </summary>
        [DataMember]
        public string DesktopID { get; set; }

        /// <summary>
        /// document created time
        /// </summary>
        [DataMember]
        public DateTime DocCreatedTime { get; set; }

        /// <summary>
        /// document last modified time
        /// </summary>
        [DataMember]
        public DateTime DocLastModifiedTime { get; set; }

        /// <summary>
        /// document id
        /// </summary>
        [DataMember]
        public string DocId { get; set; }

        /// <summary>
        /// document version id.
        /// </summary>
        [DataMember]
        public string DocVsId { get; set; }

        /// <summary>
        /// user id
        /// </summary>
        [DataMember]
        public string userID { get; set; }

        /// <summary>
        /// checksum
        /// </summary>
        [DataMember]
        public string checkSum { get; set; }

        /// <summary>
        /// process time
        /// </summary>
        [DataMember]
        public DateTime processTime { get; set; }

        /// <summary>
        /// failure times
        /// </summary>
        [DataMember]
        public int failureTimes { get; set; }

        /// <summary>
        /// hasSavedContent
        /// </summary>
        [DataMember]
        public bool hasSavedContent { get; set; }

        /// <summary>
        /// locked
        /// </summary>
        [DataMember]
        public bool locked { get; set; }
    }

    /// <summary>
    /// Serializes the FileTrack to and from an XML file.
    /// Note: This class is implemented as a Singleton.
    /// </summary>
    [DataContract(IsReference = true)]
    public sealed class FileTrackingXML
    {
        /// <summary>
        /// The name of the XML file
        /// </summary>
        private const string XmlFileName = ".FileTracking.xml";

        /// <summary>
        /// The logger
        /// </summary>
        private static readonly ILog sLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Our data serializer
        /// </summary>
        private static readonly DataContractSerializer sDataSerializer = new DataContractSerializer(typeof(FileTrackingXML));

        /// <summary>
        /// The global object lock
        /// </summary>
        private static readonly object _SingletonLock = new object();

        /// <summary>
        /// The singleton instance.
        /// </summary>
        private static FileTrackingXML _instance;

        /// <summary>
        /// The backing field can stay null after deserialization, because the serializer sets
        /// values through the property; the getter creates an empty list on first read.
        /// </summary>
        private List<DocumentINFO> mDocumentINFOList;

        /// <summary>
        /// DocumentINFO List
        /// </summary>
        [DataMember]
        public List<DocumentINFO> DocumentINFOList
        {
            get
            {
                if (mDocumentINFOList == null)
                {
                    mDocumentINFOList = new List<DocumentINFO>();
                }
                return mDocumentINFOList;
            }
            set
            {
                mDocumentINFOList = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the FileTrackingXML class.
        /// </summary>
        private FileTrackingXML()
        {
        }

        /// <summary>
        /// The instance is built from the loaded file, not from the private constructor's empty
        /// state, so it holds whatever tracking data is on disk.
        /// </summary>
        public static FileTrackingXML Instance()
        {
            if (_instance == null)
            {
                lock (_SingletonLock)
                {
                    if (_instance == null)
                    {
                        _instance = new FileTrackingXML().LoadXML(XmlFileName);
                    }
                }
            }

            return _instance;
        }

        /// <summary>
        /// Remove doc info from doc info List
        /// </summary>
        /// <param name="docInfo">DocumentINFO</param>
        public void RemoveDocInfofromList(DocumentINFO docInfo)
        {
            // A null list means nothing was ever added, so there is nothing to remove.
            if (mDocumentINFOList == null)
            {
                return;
            }
            // The singleton lock is the one WriteXML and LatestTrackingXML hold, so the list does
            // not change while it is written or replaced.
            lock (_SingletonLock)
            {
                // List.Remove compares by reference here, since DocumentINFO does not override
                // Equals, so only the same instance that was added is removed.
                mDocumentINFOList.Remove(docInfo);
            }
        }

        /// <summary>
        /// Add doc info to doc info List
        /// </summary>
        /// <param name="docInfo"></param>
        public void AddDocInfotoList(DocumentINFO docInfo)
        {
            // This bypasses the property getter, so the field is filled directly and later reads
            // through DocumentINFOList see the same list.
            if (mDocumentINFOList == null)
            {
                mDocumentINFOList = new List<DocumentINFO>();
            }
            lock (_SingletonLock)
            {
                mDocumentINFOList.Add(docInfo);
            }            
        }

        /// <summary>
        /// Serializes this object to an XML file.
        /// This uses a temp file to write first to a random file, and once successful it 
        /// replaces the original file path with a random temp file.
        /// </summary>
        public void WriteXML(string xml = XmlFileName)
        {
            sLog.Debug("WriteXML - enter");
            try
            {
                // Serialization runs under the singleton lock so a concurrent LatestTrackingXML
                // cannot replace the list during the write.
                lock (_SingletonLock)
                {
                    // get the IBM ECM Desktop Edit application folder
                    var editFolder = ICNEditUtils.ICNEditFolder();
                    if (editFolder == null || editFolder.Trim().Length == 0 ||
                        !Directory.Exists(editFolder))
                    {
                        editFolder = Path.GetTempPath();
                    }
                    var xmlPath = Path.Combine(editFolder, xml);
                    var tempFile = Path.Combine(editFolder, Path.GetRandomFileName());
                    sLog.Debug("WriteXML - XML file is " + xmlPath);
                    sLog.Debug("WriteXML - temp file is " + tempFile);

                    // write to temp file first
                    using (var fileStream = new FileStream(tempFile, FileMode.Create))
                    {
                        sLog.Debug("WriteXML - created file stream");
                        using (var streamWriter = new StreamWriter(fileStream))
                        {
                            sLog.Debug("WriteXML - created stream writer");
                            using (var xmlWriter = new XmlTextWriter(streamWriter))
                            {
                                sLog.Debug("WriteXML - created xml text writer");
                                xmlWriter.Formatting = Formatting.Indented;
                                sDataSerializer.WriteObject(xmlWriter, this);
                                xmlWriter.Flush();
                                xmlWriter.Close();
                            }
                        }
                    }

                    // delete existing FileTracking.xml
                    if (File.Exists(xmlPath))
                    {
                        sLog.Debug("WriteXML - remove old XML file");
                        // A hidden attribute left from an earlier write can make Delete fail, so
                        // the attributes are reset first.
                        File.SetAttributes(xmlPath, FileAttributes.Normal);
                        File.Delete(xmlPath);
                    }

                    // now temp file to filetracking.xml
                    sLog.Debug("WriteXML - move temp file to XML file");
                    // The new content is fully written before the old file is deleted. If the
                    // write throws, the existing file stays untouched and the error is only
                    // logged.
                    File.Move(tempFile, xmlPath);
                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(xmlPath);
                    fileInfo.Attributes |= FileAttributes.Hidden;
                }
            }
            catch (Exception e)
            {
                sLog.Error("Error serializing application", e);
            }
            sLog.Debug("WriteXML - exit");
        }

        /// <Summary> load tracking xml </Summary>
        /// <returns> the deserialized xml file</returns>
        private FileTrackingXML LoadXML(string xml = XmlFileName)
        {
            // Unlike Config's LoadXML, no lock is taken here; callers such as Instance and
            // LatestTrackingXML already hold _SingletonLock.
            sLog.Debug("LoadXML - enter");
            sLog.Debug("LoadXML - enter lock");
            // get the IBM ECM Desktop Edit application folder
            var editFolder = ICNEditUtils.ICNEditFolder();
            sLog.Debug("LoadXML - editFolder :" + editFolder);
            if (editFolder == null || editFolder.Trim().Length == 0 ||
                !Directory.Exists(editFolder))
            {
                sLog.Debug("LoadXML - to get temp path, direictory exists: " + !Directory.Exists(editFolder));
                editFolder = Path.GetTempPath();
                sLog.Debug("LoadXML - after get temp path: "+editFolder);
            }
            var xmlPath = Path.Combine(editFolder, xml);
            sLog.Debug("LoadXML - XML file is " + xmlPath);

            if (!System.IO.File.Exists(xmlPath))
            {
                // Only the default file is created on demand; any other missing name is an error.
                if (xml.Equals(XmlFileName))
                {
                    // A write failure is logged and swallowed, so the file can still be missing
                    // and the open below then throws FileNotFoundException.
                    WriteXML(XmlFileName);
                }
                else
                {
                    throw new FileNotFoundException("xml file " + xml + " cannot be found!");
                }
            }

            using (var readStream = new FileStream(xmlPath, FileMode.Open))
            {
                using (var streamReader = new StreamReader(readStream))
                {
                    using (var xmlReader = new XmlTextReader(streamReader))
                    {
                        // DTDs are prohibited so the stored XML cannot pull in external entities
                        // during deserialization.
                        xmlReader.DtdProcessing = DtdProcessing.Prohibit;
                        var loadedConfigData = (FileTrackingXML)sDataSerializer.ReadObject(xmlReader);
                        sLog.Debug("Loaded File Tracking XML");

                        return loadedConfigData;
                    }
                }
            }
        }

        /// <summary>
        /// load latest tracking from xml file to DocumentINFOList
        /// </summary>
        public void LatestTrackingXML(string xml = XmlFileName)
        {
            lock (_SingletonLock)
            {
                // The whole list is replaced, so entries added in memory but not yet written are
                // lost, and references to the old list object go stale.
                DocumentINFOList = LoadXML(xml).DocumentINFOList;
            }
        }
    }
}
