/*
 * Runs a small local HTTP listener that a browser page calls to set up and start document editing.
 * startService picks the first port from DEFAULT_PORT to MAX_PORT with no active TCP listener and
 * runs listen on a background thread. A GET request whose Host header starts with a loopback name
 * stores a cleanup interval from the query string against the Referer URL. A POST request carries
 * a JSON body that either runs a logon action inline or starts an edit action on its own
 * background thread. Requests with any other Host get a failure response.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using IBM.ECM.EditClient.Core;
using IBM.ECM.EditClient.XML;
using log4net;
using System.IO;
using System.Windows.Forms;

namespace IBM.ECM.EditClient.HttpServer
{
    public class ICNEditHttpService : HttpServer
    {
        /// <summary>
        /// First port tried; with MAX_PORT the service can use three ports, 13553, 13554 and 13555.
        /// </summary>
        public const int DEFAULT_PORT = 13553;

        // max port = DEFAULT_PORT + 2
        public const int MAX_PORT = DEFAULT_PORT + 2;

        // sample "/setInterval?editFilesCleanupInterval=5"
        private const String INTERVAL = "editFilesCleanupInterval=";

        private static readonly ILog sLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // HTTP Server Thread
        static Thread httpServerThread;

        public ICNEditHttpService(int port) : base(port) { }

        //Handle GET requests which should be considered health check.
        public override void handleGETRequest(HttpProcessor p)
        {
            sLog.DebugFormat("request: {0}", p.http_url);
            // Only the start of the value is compared, so a port suffix such as "localhost:13553"
            // still matches; lower-casing applies to the localhost test only.
            string host = p.httpHeaders["Host"].ToString();
            if ((host.ToLower()).StartsWith("localhost") || host.StartsWith("127.0.0.1") || host.StartsWith("::1"))
            {
                try
                {
                    // Takes the text after the marker, so
                    // "/setInterval?editFilesCleanupInterval=5" yields "5"; without the marker
                    // Split returns one element, indexing [1] throws, and the catch below only
                    // logs it.
                    string cleanupInt = p.http_url.Split(new String[] { INTERVAL }, StringSplitOptions.None)[1];

                    // set on a per repo basis - need to get the repo from the referer header
                    string repoUrl = p.httpHeaders["Referer"].ToString();
                    // Drops the query string so the interval is keyed by the page address alone,
                    // e.g. "a/b?c=d" becomes "a/b"; a "?" at index 0 leaves the value unchanged.
                    if (repoUrl.IndexOf("?") > 0)
                    {
                        repoUrl = repoUrl.Substring(0, repoUrl.IndexOf("?"));
                    }
                    DesktopXML desktopXML = DesktopXML.Instance();
                    desktopXML.UpdateCleanupIntervalConfig(repoUrl, cleanupInt);
                }
                catch (Exception e)
                {
                    sLog.Warn("Failed to set interval value for desktop. " + e.Message);
                }
                // Reached whether or not the interval update worked, so the caller sees the
                // service as available either way.
                p.writeSuccess();
                p.outputStream.WriteLine("Edit is available now!");
            }
            else
            {
                p.writeFailure();
                p.outputStream.WriteLine("Only localhost is acceptted, but host was " + host + ".");
            }
        }

        //Handle POST requests which should be considered requests to download and edit a document
        public override void handlePOSTRequest(HttpProcessor p, StreamReader inputData)
        {
            sLog.DebugFormat("handlePOSTRequest - enter");
            sLog.DebugFormat("handlePOSTRequest - request: {0}", p.http_url);
            string host = p.httpHeaders["Host"].ToString();
            if ((host.ToLower()).StartsWith("localhost") || host.StartsWith("127.0.0.1") || host.StartsWith("::1"))
            {
                // The whole body is read before parsing and must be a JSON object of named values.
                string data = inputData.ReadToEnd();
                sLog.Debug("handlePOSTRequest - Request body received, length=" + data.Length);
                try
                {
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    var dictionary = serializer.Deserialize<Dictionary<string, object>>(data);

                    sLog.Debug("handlePOSTRequest - parsed body data");
                    // A missing or non-string "action" leaves this null, which falls through to
                    // the edit branch.
                    string  forAction = null; 
                    try { 
                        forAction = (string)dictionary["action"];
                    }
                    catch(Exception e) { 
                        // do nothing the action will be unset in this case
                    }
                    if("icnLogon".Equals(forAction)) { 
                        sLog.Debug("handlePOSTRequest - action is icnLogon");
                        ICNLogonAction logonAction = new ICNLogonAction();
                        // A lookup throws when its key is absent or its value is not a string,
                        // sending control to the outer catch and an error response.
                        logonAction.navigatorURL = (string)dictionary["navigatorURL"];
                        sLog.Debug("handlePOSTRequest - navigatorURL=" + logonAction.navigatorURL);
                        logonAction.desktopId = (string)dictionary["desktopId"];
                        sLog.Debug("handlePOSTRequest - desktopId=" + logonAction.desktopId);
                        logonAction.userId = (string)dictionary["userId"];
                        sLog.Debug("handlePOSTRequest - userId=" + logonAction.userId);
                        logonAction.password = (string)dictionary["password"];
                        sLog.Debug("handlePOSTRequest - password retrieved.");
                        // Runs on the request thread, so the response is written only after the
                        // logon action returns.
                        logonAction.processAction();
                    }
                    else { 
                    
                        ICNEditAction action = new ICNEditAction();
                        sLog.Debug("handlePOSTRequest - starting action thread");
                        action.navigatorURL = (string)dictionary["navigatorURL"];
                        sLog.Debug("handlePOSTRequest - navigatorURL=" + action.navigatorURL);
                        action.desktopId = (string)dictionary["desktopId"];
                        sLog.Debug("handlePOSTRequest - desktopId=" + action.desktopId);
                        action.repositoryId = (string)dictionary["repositoryId"];
                        sLog.Debug("handlePOSTRequest - repositoryId=" + action.repositoryId);
                        action.userId = (string)dictionary["userId"];
                        sLog.Debug("handlePOSTRequest - userId=" + action.userId);
                        action.docId = (string)dictionary["docId"];
                        sLog.Debug("handlePOSTRequest - docId=" + action.docId);
                        action.mode = (string)dictionary["mode"];
                        sLog.Debug("handlePOSTRequest - mode=" + action.mode);

                        // The edit runs on a separate thread so this request can be answered
                        // without waiting for the action to finish.
                        Thread thread = new Thread(action.processAction); 
                        // Copies the request thread's cultures so formatting and messages inside
                        // the action match; IsBackground means this thread does not keep the
                        // process alive.
                        thread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
                        thread.CurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
                        thread.IsBackground = true;
                        thread.Start();
                        sLog.Debug("handlePOSTRequest - started action thread");

                    }

                    p.writeSuccess();
                    // Sent once the edit thread has started, so errors inside its processAction do
                    // not reach this response.
                    p.outputStream.WriteLine("{Status: OK}");
                }
                catch (Exception e)
                {
                    sLog.Error("handlePOSTRequest - Failed to handle POST request");
                    sLog.Error(e.StackTrace);
                    p.writeFailure();
                    p.outputStream.WriteLine("{Status: Internal Error}");
                }
            }
            else
            {
                sLog.Debug("handlePOSTRequest - host is not expected value. host=" + host);
                p.writeFailure();
                p.outputStream.WriteLine("Only localhost is acceptted, but host was " + host + ".");
            }
            sLog.DebugFormat("handlePOSTRequest - exit");
        }

        /// <summary>
        /// Each call builds a new server on a newly chosen port and replaces the stored thread
        /// reference.
        /// </summary>
        public static void startService()
        {
            // start streamline httpserver
            HttpServer httpServer = null;

            // find an available port for streamline 
            int portnum = DEFAULT_PORT;
            IPGlobalProperties ipPG = IPGlobalProperties.GetIPGlobalProperties();
            // Snapshot of ports held by active TCP listeners, gathered once and compared against
            // in the loop below.
            IPEndPoint[] ipEP = ipPG.GetActiveTcpListeners();

            HashSet<int> portSet = new HashSet<int>();
            foreach (IPEndPoint p in ipEP)
            {
                portSet.Add(p.Port);
            }

            // Stops at the first port not in the set; if 13553 is busy and 13554 free, portnum
            // ends as 13554, and if all three are busy it ends at MAX_PORT + 1.
            while (portnum <= MAX_PORT)
            {
                if (!portSet.Contains(portnum))
                {
                    break;
                }

                portnum++;
            }

            if (portnum > MAX_PORT)
            {
                sLog.Error("cannot find an availabe port (" + DEFAULT_PORT + "~" + MAX_PORT + ") to start ICNEditHttpService!!!");
                throw new Exception("Cannot start VELBERO Content Navigator Edit service - no available port");
            }
            else
            {
                sLog.Debug("start streamline service on port " + portnum);
            }
            httpServer = new ICNEditHttpService(portnum);
            // startService returns right after starting this thread, while listen keeps serving
            // requests on it.
            httpServerThread = new Thread(httpServer.listen);
            httpServerThread.IsBackground = true;
            httpServerThread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
            httpServerThread.CurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            httpServerThread.Start();
        }
    }
}
