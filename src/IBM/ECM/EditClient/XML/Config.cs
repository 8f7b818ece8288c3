using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using log4net;
using System.IO;
using IBM.ECM.EditClient.Utils;

namespace IBM.ECM.EditClient.XML
{
    /// <summary>
    /// DataContract for UserConfig
    /// </summary>
    [DataContract(IsReference = true)]
    public class UserConfig
    {
        /// <summary>
        /// Whether logged in with SSO
        /// </summary>
        [DataMember]
        public bool isSSO { get; set; }
    }

    /// <summary>
    /// Serializes the User config to and from an XML file.
    /// Note: This class is implemented as a Singleton.
    /// </summary>
    [DataContract(IsReference = true)]
    public sealed class ConfigXML
    {
        /// <summary>
        /// The name of the XML file
        /// </summary>
        private const string XmlFileName = ".Config.xml";

        /// <summary>
        /// The logger
        /// </summary>
        private static readonly ILog sLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Our data serializer
        /// </summary>
        private static readonly DataContractSerializer sDataSerializer = new DataContractSerializer(typeof(ConfigXML));
        /// <summary>
        /// The global object lock
        /// </summary>
        private static readonly object _SingletonLock = new object();

        /// <summary>
        /// The singleton instance.
        /// </summary>
        private static ConfigXML _instance;

        /// <summary>
        /// The user config settings.
        /// </summary>
        private UserConfig mUserConfig;

        /// <summary>
        /// the user config data member
        /// </summary>
        [DataMember]
        public UserConfig UserConfig
        {
            get
            {
                if (mUserConfig == null)
                {
                    mUserConfig = new UserConfig();
                }
                return mUserConfig;
            }
            set { mUserConfig = value; }
        }

        /// <summary>
        /// Initializes a new instance of the ConfigXML class.
        /// </summary>
        private ConfigXML()
        {
        }

        public static ConfigXML Instance()
        {
            if (_instance == null)
            {
                lock (_SingletonLock)
                {
                    if (_instance == null)
                    {
                        // LoadXML writes a default file first when none exists, so the first call
                        // on a fresh machine creates the hidden config file.
                        _instance = new ConfigXML().LoadXML(XmlFileName);
                    }
                }
            }

            return _instance;
        }

        public static Boolean FileExists(string xml = XmlFileName)
        {
            // check if the XML file exists in the ICN application folder
            var editFolder = ICNEditUtils.ICNEditFolder();
            // With no usable application folder, the user temp folder is used, matching the
            // fallback in WriteXML and LoadXML so all three resolve the same path.
            if (editFolder == null || editFolder.Trim().Length == 0 ||
                !Directory.Exists(editFolder))
            {
                editFolder = Path.GetTempPath();
            }
            var xmlPath = Path.Combine(editFolder, xml);

            return File.Exists(xmlPath);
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
                // The same lock guards LoadXML, which calls WriteXML while already holding it;
                // Monitor locks are reentrant, so that call does not deadlock.
                lock (_SingletonLock)
                {
                    // get the IBM ECM Desktop application folder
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

                    // delete existing config xml
                    if (File.Exists(xmlPath))
                    {
                        sLog.Debug("WriteXML - remove old XML file");
                        // A hidden or read-only attribute from an earlier write can make Delete
                        // fail, so the attributes are reset first.
                        File.SetAttributes(xmlPath, FileAttributes.Normal);
                        File.Delete(xmlPath);
                    }

                    // now temp file to config xml
                    sLog.Debug("WriteXML - move temp file to XML file");
                    // The new content is fully written before the old file is deleted. If the
                    // write throws, the existing file stays untouched and the error is only
                    // logged.
                    File.Move(tempFile, xmlPath);
                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(xmlPath);
                    // The hidden attribute is set again on every write because the moved temp file
                    // does not carry it.
                    fileInfo.Attributes |= FileAttributes.Hidden;
                }
            }
            catch (Exception e)
            {
                sLog.Error("Error serializing application", e);
            }
            sLog.Debug("WriteXML - exit");
        }

        /// <Summary> load config xml </Summary>
        /// <returns> the deserialized Config.xml file</returns>
        private ConfigXML LoadXML(string xml = XmlFileName)
        {
            sLog.Debug("LoadXML - enter");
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
                sLog.Debug("LoadXML - XML file is " + xmlPath);

                if (!System.IO.File.Exists(xmlPath))
                {
                    // Only the default file is created on demand; any other missing name is an
                    // error.
                    if (xml.Equals(XmlFileName))
                    {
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
                            // DTDs are prohibited so the stored XML cannot pull in external
                            // entities during deserialization.
                            xmlReader.DtdProcessing = DtdProcessing.Prohibit;
                            var loadedConfigData = (ConfigXML)sDataSerializer.ReadObject(xmlReader);
                            sLog.Debug("Loaded File Tracking XML");

                            return loadedConfigData;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// load latest config from xml file to UserConfig
        /// </summary>
        public void LatestTrackingXML(string xml = XmlFileName)
        {
            lock (_SingletonLock)
            {
                // Only UserConfig is copied into this instance; the loaded object itself is
                // discarded.
                UserConfig = LoadXML(xml).UserConfig;
            }
        }
    }
}
