/*
 * Builds one shared program per test run in the static constructor, which runs on the first use of
 * TestEnvironment; Init's empty body lets test constructors trigger it. The helpers post to the
 * program's local service, read NavigatorServer's /state record, and poll with WaitFor until work
 * on other threads shows up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using IBM.ECM.EditClient.Core;
using IBM.ECM.EditClient.Daemon;
using IBM.ECM.EditClient.HttpServer;
using IBM.ECM.EditClient.XML;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EditClient.Tests
{
    /// <summary>
    /// One program per test run, as Main joins it: a fresh ApplicationData and registry, the
    /// service, the daemon, and the stand-in navigator server with alice's credentials saved.
    /// </summary>
    public static class TestEnvironment
    {
        /// <summary>
        /// The folder five levels up from the test binaries is taken as the one that holds stubs.
        /// </summary>
        public static readonly string Seed = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/NavigatorServer/seed"));
        public const int NavigatorPort = 19080;
        public static readonly string NavigatorURL = "http://127.0.0.1:" + NavigatorPort + "/navigator";
        public static readonly int ServicePort;

        static TestEnvironment()
        {
            string home = Path.Combine(Path.GetTempPath(), "editclient-tests-" + Guid.NewGuid().ToString("N"));
            // On Mono, ApplicationData follows XDG_CONFIG_HOME. A new folder per run keeps
            // settings and tracked files from earlier runs out, which is why this is set before
            // the service starts.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            new NavigatorServer.Server(NavigatorPort, Seed).Start();
            HashSet<int> taken = new HashSet<int>(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Select(p => p.Port));
            // Send uses the first of DEFAULT_PORT and the next two ports that has no listener,
            // worked out before the service starts. If all three are taken, First throws and
            // TestEnvironment fails to initialize.
            ServicePort = Enumerable.Range(ICNEditHttpService.DEFAULT_PORT, 3).First(p => !taken.Contains(p));
            ICNEditHttpService.startService();
            ICNEditAction.APITesting = true;
            ICNTempFilesCleanProgram.StartDaemon();
            WaitFor(() => Send("GET", "/", "localhost", null, null).Contains("available"));
            // alice's credentials for the shared server are saved once here, for the tests that
            // edit as her.
            Logon(NavigatorURL, "alice", "alice-pw");
        }

        public static void Init()
        {
        }

        public static string Logon(string navigatorURL, string user, string password)
        {
            return Post(new Dictionary<string, object> { { "action", "icnLogon" }, { "navigatorURL", navigatorURL }, { "desktopId", "default" }, { "userId", user }, { "password", password } });
        }

        public static string Request(string navigatorURL, string user, string repository, string docId, string mode)
        {
            return Post(new Dictionary<string, object> { { "navigatorURL", navigatorURL }, { "desktopId", "default" }, { "repositoryId", repository }, { "userId", user }, { "docId", docId }, { "mode", mode } });
        }

        public static string Post(object body)
        {
            return Send("POST", "/", "localhost", null, new JavaScriptSerializer().Serialize(body));
        }

        /// <summary>
        /// Sends a request to the program's service and returns the body of its answer.
        /// </summary>
        public static string Send(string method, string path, string host, string referer, string body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + ServicePort + path);
            request.Method = method;
            // Host is set apart from the address, so tests can claim another host such as
            // portal.test while still reaching 127.0.0.1.
            request.Host = host;
            if (referer != null) request.Referer = referer;
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                request.ContentLength = data.Length;
                using (Stream s = request.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            WebResponse response;
            try
            {
                response = request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = e.Response;
            }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The stand-in server's record of a document: versions, reservation and draft.
        /// </summary>
        public static Dictionary<string, object> ServerDocument(string navigatorURL, string vsId)
        {
            using (WebClient client = new WebClient())
            {
                ArrayList documents = new JavaScriptSerializer().Deserialize<ArrayList>(client.DownloadString(navigatorURL + "/state"));
                // First throws when no document has that vsId.
                return documents.Cast<Dictionary<string, object>>().First(d => (string)d["vsId"] == vsId);
            }
        }

        /// <summary>
        /// Waits for the tracked entry that matches and returns it.
        /// </summary>
        public static DocumentINFO WaitForEntry(Func<DocumentINFO, bool> match)
        {
            DocumentINFO entry = null;
            // The match is kept from inside the condition, which saves a second search.
            WaitFor(() => (entry = Entries().FirstOrDefault(match)) != null);
            return entry;
        }

        public static DocumentINFO[] Entries()
        {
            // Copies the list while holding its lock, giving callers a snapshot they can
            // enumerate.
            lock (FileTrackingXML.Instance().DocumentINFOList) return FileTrackingXML.Instance().DocumentINFOList.ToArray();
        }

        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                // This is checked only after a false result, polling every 200 ms for up to 30
                // seconds by default.
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(200);
            }
        }
    }
}
