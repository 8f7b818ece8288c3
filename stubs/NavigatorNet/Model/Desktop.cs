// Stand-in for the navigator client library's Desktop (IBM.ECM.NavigatorNet, not served by any
// registry): a desktop session on the navigator server, spoken to over HTTP with JSON answers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using IBM.ECM.NavigatorNet.Util;

namespace IBM.ECM.NavigatorNet.Model
{
    /// <summary>
    /// Holds the session cookie that the server gives at logon, or that a browser sign-in left.
    /// </summary>
    public class SessionManager
    {
        public CookieContainer SessionCookie { get; } = new CookieContainer();
    }

    public class Desktop
    {
        private readonly Dictionary<string, Repository> repositories = new Dictionary<string, Repository>();
        private bool connected;

        public Desktop(SessionManager sessionManager)
        {
            SessionManager = sessionManager ?? new SessionManager();
        }

        public SessionManager SessionManager { get; private set; }
        public string ServiceURL { get; set; }
        public string DesktopName { get; set; }
        public string AuthenticationPlugin { get; set; }
        public string username { get; set; }
        public string password { get; set; }

        public bool IsConnected()
        {
            return connected;
        }

        /// <summary>
        /// Loads the desktop with the session cookie that is already held; without a valid session
        /// the desktop stays unconnected.
        /// </summary>
        public void LoadDesktop()
        {
            try
            {
                Connect(Call("GET", "desktop", null, null));
            }
            catch (ICNException e)
            {
                if (e.Number != "1003") throw;
                connected = false;
            }
        }

        public void LoadDesktop(string authenticationPlugin, string userName, string password)
        {
            if (authenticationPlugin != null) AuthenticationPlugin = authenticationPlugin;
            username = userName;
            this.password = password;
            LoadDesktop();
        }

        /// <summary>
        /// Logs on with a user name and password; the server refuses wrong ones with an ICNException.
        /// </summary>
        public void Logon(string userName, string password)
        {
            string body = new JavaScriptSerializer().Serialize(new Dictionary<string, string> { { "userid", userName }, { "password", password } });
            Connect(Call("POST", "logon", null, Encoding.UTF8.GetBytes(body)));
        }

        /// <summary>
        /// The repository of this connected desktop with the given id, or null.
        /// </summary>
        public Repository GetRepository(string repositoryId)
        {
            Repository repository;
            repositories.TryGetValue(repositoryId ?? "", out repository);
            return repository;
        }

        private void Connect(Dictionary<string, object> answer)
        {
            username = (string)answer["user"];
            repositories.Clear();
            foreach (Dictionary<string, object> r in (System.Collections.ArrayList)answer["repositories"])
            {
                repositories[(string)r["id"]] = new Repository(this, (string)r["id"], (string)r["type"]);
            }
            connected = true;
        }

        internal Dictionary<string, object> Call(string method, string action, string query, byte[] body)
        {
            using (HttpWebResponse response = Send(method, action, query, body))
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// Sends one request to the server with the session cookie. A refusal from the server
        /// becomes an ICNException with its number and explanation.
        /// </summary>
        internal HttpWebResponse Send(string method, string action, string query, byte[] body)
        {
            string baseUrl = ServiceURL.Split('?', '#')[0].TrimEnd('/');
            string url = baseUrl + "/" + action + "?desktop=" + Uri.EscapeDataString(DesktopName ?? "") + (query ?? "");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.CookieContainer = SessionManager.SessionCookie;
            if (!ClassProperty.VALIDATE_SSL_CERTIFICATE)
            {
                request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            }
            if (method == "POST")
            {
                body = body ?? new byte[0];
                request.ContentLength = body.Length;
                using (Stream s = request.GetRequestStream()) s.Write(body, 0, body.Length);
            }
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                Dictionary<string, object> error;
                using (StreamReader reader = new StreamReader(e.Response.GetResponseStream(), Encoding.UTF8))
                {
                    error = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                }
                e.Response.Close();
                throw new ICNException((string)error["number"], (string)error["explanation"]);
            }
        }
    }
}
