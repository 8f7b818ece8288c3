/*
 * Plain holder for a navigator URL, desktop id, user name, desktop object and an SSO-canceled
 * flag.
 */
using System;
using IBM.ECM.NavigatorNet.Model;

namespace IBM.ECM.EditClient.Utils
{
    class ThreadMethodHelper
    {
        public String navigatorURL;
        public String desktopId;
        public String userName;
        public Desktop desktop;
        public bool isSSOLoginCanceled;
    }
}
