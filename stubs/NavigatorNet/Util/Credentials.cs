// Stand-in for the navigator client library's Credentials (IBM.ECM.NavigatorNet): a user name
// and password kept in the registry, the password protected for the current user (or machine).
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace IBM.ECM.NavigatorNet.Util
{
    public class Credentials
    {
        private readonly bool machineScope;

        public Credentials(bool machineScope)
        {
            this.machineScope = machineScope;
        }

        public string UserName { get; set; }
        public string Password { get; set; }

        private RegistryKey Root { get { return machineScope ? Registry.LocalMachine : Registry.CurrentUser; } }
        private DataProtectionScope Scope { get { return machineScope ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser; } }

        /// <summary>
        /// Reads the value into UserName and Password; false when there is no such value.
        /// </summary>
        public bool GetRegistry(string key, string subKey, string valueName)
        {
            using (RegistryKey k = Root.OpenSubKey(key + "\\" + subKey))
            {
                string data = k == null ? null : k.GetValue(valueName) as string;
                if (data == null) return false;
                int separator = data.IndexOf('\n');
                UserName = data.Substring(0, separator);
                byte[] password = ProtectedData.Unprotect(Convert.FromBase64String(data.Substring(separator + 1)), null, Scope);
                Password = Encoding.UTF8.GetString(password);
                return true;
            }
        }

        public void SetRegistry(string key, string subKey, string valueName)
        {
            byte[] password = ProtectedData.Protect(Encoding.UTF8.GetBytes(Password ?? ""), null, Scope);
            using (RegistryKey k = Root.CreateSubKey(key + "\\" + subKey))
            {
                k.SetValue(valueName, UserName + "\n" + Convert.ToBase64String(password));
            }
        }
    }
}
