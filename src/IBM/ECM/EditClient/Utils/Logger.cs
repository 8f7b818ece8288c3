using log4net;
using log4net.Config;

namespace IBM.ECM.EditClient.Utils
{
    /// <summary>
    /// Utility class to initialize log4net.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Initialize the log via the provided configuration file.
        /// </summary>
        /// <param name="fileName">Path of the log4net configuration file.</param>
        public static void InitLogger(string fileName)
        {
            // Configuration happens only once per repository; later calls, or a missing config
            // file, leave logging unchanged.
            if (LogManager.GetRepository().Configured == false)
            {
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(fileName);
                if (fileInfo.Exists)
                {
                    XmlConfigurator.Configure(fileInfo);
                }
            }
        }
    }
}
