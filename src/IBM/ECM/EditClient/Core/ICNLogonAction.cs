/*
 * Records a logon to a desktop and, when a password is given, remembers the desktop and its
 * credentials. The user id is lower-cased first, and the logon time is recorded in the shared
 * ICNLogonInfo under URL, desktop and user. With a non-empty password, the desktop is added to the
 * DesktopXML list if no entry matches all three fields, or the matching entry is switched to
 * password mode. Credentials are then saved and the list written to its file.
 */
using IBM.ECM.EditClient.Utils;
using IBM.ECM.EditClient.XML;
using log4net;
using System;
using System.Reflection;

namespace IBM.ECM.EditClient.Core
{
    class ICNLogonAction
    {
        private static readonly ILog sLog = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public string navigatorURL { get; set; }

        public string desktopId { get; set; }

        public string userId { get; set; }

        public string password { get; set; }

        public void processAction()
        {
            sLog.Debug("process ICN Logon Action - enter");
            // Lower-casing before both uses makes "USER1" and "user1" share one logon record and
            // one list entry; userId must be set before processAction runs.
            userId = userId.ToLower();

            // Record Logon Time.
            ICNLogonInfo.ICNLogonData logonData = new ICNLogonInfo.ICNLogonData(navigatorURL, desktopId, userId);
            ICNLogonInfo info = ICNLogonInfo.getInstance();
            sLog.Debug("record log on time:" + logonData.ToString());
            info.recordLogonTime(logonData);

            // Logons without a password only get a recorded time; the desktop list and stored
            // credentials are left alone.
            if (password != null && password.Length > 0)
            {
                sLog.Debug("add desktop into desktop list or renew password");
                // Add to XML descriptor list
                DesktopXML theList = DesktopXML.Instance();
                DesktopINFO desktopConfig = new DesktopINFO();
                desktopConfig.NavigatorURL = navigatorURL;
                desktopConfig.DesktopId = desktopId;
                desktopConfig.UserName = userId;
                desktopConfig.Password = password;
                desktopConfig.UseSSO = false;

                // Matches URL, desktop id and user name with case-sensitive Equals; Find returns
                // the first match, or null if none.
                DesktopINFO llogonData = theList.DesktopINFOList.Find(delegate(DesktopINFO member)
                {
                    if (member.NavigatorURL.Equals(desktopConfig.NavigatorURL)
                        && member.DesktopId.Equals(desktopConfig.DesktopId)
                        && member.UserName.Equals(desktopConfig.UserName))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                });

                // Add New Desktop to the list
                if (llogonData == null)
                {
                    sLog.Debug("add new desktop");
                    theList.AddDesktopInfotoList(desktopConfig);
                }
                else // set use sso. otherwise license user could not shift between pwd and sso usage
                {
                    sLog.Debug("find existing desktop");
                    // Only UseSSO changes on the existing entry; the new password goes to
                    // SaveCredentials below, not into the list.
                    llogonData.UseSSO = desktopConfig.UseSSO;  
                }

                sLog.Debug("save credentials");
                CredentialsUtil.SaveCredentials(desktopConfig);

                sLog.Debug("write XML file");
                // The list is written after every password logon, whether an entry was added or
                // only updated.
                theList.WriteXML(".Desktop.xml");
            }
            
            sLog.Debug("process  ICN Logon Action - exit");
        }
    }
}
