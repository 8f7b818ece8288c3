/*
 * Data-contract types serialized with their DataMember properties, with object references kept;
 * Password is excluded from serialization.
 */
using System;
using System.Web;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using IBM.ECM.EditClient.Utils;
using log4net;

namespace IBM.ECM.EditClient.XML
{
    [DataContract(IsReference = true)]
    public class DesktopINFO
    {
        [DataMember]
        public String NavigatorURL { get; set; }
        [DataMember]
        public String DesktopId { get; set; }
        [DataMember]
        public String UserName { get; set; }
        [DataMember]
        public Boolean UseSSO { get; set; }
        /// <summary>
        /// IgnoreDataMember keeps the password out of any serialized output.
        /// </summary>
        [IgnoreDataMember]
        public String Password { get; set; }
    }

    [DataContract(IsReference = true)]
    public class CleanupIntervalINFO
    {
        [DataMember]
        public String NavigatorURL { get; set; }
        /// <summary>
        /// Stored as text; the temp-file cleaner parses it as a whole number of days.
        /// </summary>
        [DataMember]
        public String Interval { get; set; }

    }
}
