/*
 * Keeps an in-memory map from a logon key to the time it was last recorded, through one lazily
 * created shared instance. ICNLogonData only forms the key: its ToString joins URL, desktop id and
 * user id, so two objects with equal values address the same entry. getInstance creates the
 * instance on first use and calls init every time, which creates the map only if it is missing.
 */
using System;
using System.Collections.Generic;

namespace IBM.ECM.EditClient.Utils
{
    public class ICNLogonInfo
    {
        public class ICNLogonData
        {
            public ICNLogonData(string NavigatorURL, string DesktopID, string UserID)
            {
                this.NavigatorURL = NavigatorURL;
                this.DesktopID = DesktopID;
                this.UserID = UserID;
            }

            private string NavigatorURL { get; set; }
            private string DesktopID { get; set; }
            private string UserID { get; set; }

            public override string ToString()
            {
                // For example URL "u", desktop "d" and user "x" give the key "u-d-x".
                return NavigatorURL + "-" + DesktopID + "-" +  UserID; 
            }

        }
        
        
        private Dictionary<string, DateTime> ICNLogonRecords;

        public void init() 
        {
            if(ICNLogonRecords == null)
            {
                ICNLogonRecords = new Dictionary<string, DateTime>();
            }
        }

        private static ICNLogonInfo ICNLogonInfoInstance = null;

        public static ICNLogonInfo getInstance()
        {
            if(ICNLogonInfoInstance == null)
            {
                ICNLogonInfoInstance = new ICNLogonInfo();
            }
            ICNLogonInfoInstance.init();
            return ICNLogonInfoInstance;
        }

        /// <summary>
        /// Replaces any earlier time for the same key with the local DateTime.Now, so only the
        /// latest logon is kept.
        /// </summary>
        public void recordLogonTime(ICNLogonData logonData)
        {
            if (ICNLogonRecords.ContainsKey(logonData.ToString()))
                ICNLogonRecords.Remove(logonData.ToString());
            ICNLogonRecords.Add(logonData.ToString(), DateTime.Now);
        }

        public DateTime getLogonTime(ICNLogonData logonData)
        {
            DateTime toReturn;
            // With no entry, TryGetValue leaves toReturn at default(DateTime), DateTime.MinValue,
            // and that value is returned.
            ICNLogonRecords.TryGetValue(logonData.ToString(), out toReturn);
            return toReturn;
        }

        public void dropLogonTime(ICNLogonData logonData)
        {
            // Remove on a key that isn't present does nothing.
            ICNLogonRecords.Remove(logonData.ToString());
        }

        public void clearLogonTimes()
        {
            ICNLogonRecords.Clear();
        }

        public bool isEmpty()
        {
            return (ICNLogonRecords.Count == 0);
        }
    }
}
