/*
 * Carries an SSO dialog's outcome: the desktop and the cancel flag.
 */
using IBM.ECM.NavigatorNet.Model;
namespace EditClient.Utils
{
    public class SSOReturnResultHelper
    {
        public Desktop desktop;
        public bool isLoginCanceled;
    }
}
