// Stand-in for the navigator server: a plain HTTP server on 127.0.0.1 that keeps users,
// desktops, repositories and documents (seeded from seed.json in its data folder) in memory and
// answers the calls of the client library stand-in in stubs/NavigatorNet.
// Start: mono NavigatorServer.exe PORT DATAFOLDER; GET /navigator/state shows the documents.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace NavigatorServer
{
    public class Server
    {
        private const string SessionCookie = "navigator-session";
        private readonly HttpListener listener = new HttpListener();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly Dictionary<string, string> users = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
        private readonly Dictionary<string, ArrayList> desktops = new Dictionary<string, ArrayList>();
        private readonly Dictionary<string, object> repositories;
        private readonly List<Document> documents = new List<Document>();
        private int nextId;

        private class Version
        {
            public string Id, FileName, MimeType, Creator;
            public int Major, Minor;
            public byte[] Content;
        }

        private class Reservation
        {
            public string Id, Creator, FileName;
            public byte[] Content;
        }

        private class Document
        {
            public string VsId, Repository, Title;
            public List<Version> Versions = new List<Version>();
            public Reservation Reservation, Draft;
            public Version Current { get { return Versions[Versions.Count - 1]; } }
        }

        private class Refusal : Exception
        {
            public readonly int Status;
            public readonly string Number;
            public Refusal(int status, string number, string explanation) : base(explanation)
            {
                Status = status;
                Number = number;
            }
        }

        public Server(int port, string dataFolder)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            Dictionary<string, object> seed = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(dataFolder, "seed.json")));
            foreach (KeyValuePair<string, object> u in (Dictionary<string, object>)seed["users"]) users[u.Key] = (string)u.Value;
            foreach (KeyValuePair<string, object> d in (Dictionary<string, object>)seed["desktops"]) desktops[d.Key] = (ArrayList)d.Value;
            repositories = (Dictionary<string, object>)seed["repositories"];
            foreach (Dictionary<string, object> d in (ArrayList)seed["documents"])
            {
                Document doc = new Document { VsId = (string)d["vsId"], Repository = (string)d["repository"], Title = (string)d["title"] };
                foreach (Dictionary<string, object> v in (ArrayList)d["versions"])
                {
                    doc.Versions.Add(new Version
                    {
                        Id = (string)v["id"], Major = (int)v["major"], Minor = (int)v["minor"], FileName = (string)v["file"],
                        MimeType = (string)v["mimeType"], Creator = (string)v["creator"],
                        Content = File.ReadAllBytes(Path.Combine(dataFolder, (string)v["file"]))
                    });
                }
                if (d.ContainsKey("reservedBy")) doc.Reservation = new Reservation { Id = NewId(doc), Creator = (string)d["reservedBy"] };
                documents.Add(doc);
            }
        }

        public static void Main(string[] args)
        {
            Server server = new Server(int.Parse(args[0]), args[1]);
            server.Start();
            Console.WriteLine("Navigator server stand-in on http://127.0.0.1:" + args[0] + "/navigator");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    lock (documents)
                    {
                        try { Answer(context); }
                        catch (Exception e) { Console.Error.WriteLine(e.Message); }
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
            listener.Close();
        }

        private string NewId(Document doc)
        {
            return doc.VsId + "-" + (++nextId);
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            byte[] body = new byte[0];
            int status = 200;
            string type = "application/json";
            try
            {
                string action = request.Url.Segments.Last();
                string desktop = request.QueryString["desktop"];
                if (action == "state")
                {
                    body = Encoding.UTF8.GetBytes(json.Serialize(documents.Select(State)));
                }
                else if (action == "logon")
                {
                    Dictionary<string, object> credentials = json.Deserialize<Dictionary<string, object>>(new StreamReader(request.InputStream).ReadToEnd());
                    string user = (string)credentials["userid"], password;
                    if (!users.TryGetValue(user ?? "", out password) || password != (string)credentials["password"])
                        throw new Refusal(401, "1004", "The user name or password is not correct.");
                    string token = Guid.NewGuid().ToString("N");
                    sessions[token] = users.Keys.First(k => k.Equals(user, StringComparison.OrdinalIgnoreCase));
                    context.Response.AppendCookie(new Cookie(SessionCookie, token, "/"));
                    body = Encoding.UTF8.GetBytes(json.Serialize(Desktop(desktop, sessions[token])));
                }
                else
                {
                    Cookie cookie = request.Cookies[SessionCookie];
                    string user;
                    if (cookie == null || !sessions.TryGetValue(cookie.Value, out user))
                        throw new Refusal(401, "1003", "The session is not logged on.");
                    if (action == "desktop")
                    {
                        body = Encoding.UTF8.GetBytes(json.Serialize(Desktop(desktop, user)));
                    }
                    else if (action == "content")
                    {
                        string fileName;
                        body = Content(request, Find(request), out type, out fileName);
                        context.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + fileName + "\"");
                    }
                    else
                    {
                        object answer = action == "item" ? Item(request, Find(request)) : Act(action, user, request, Find(request));
                        body = Encoding.UTF8.GetBytes(json.Serialize(answer));
                    }
                }
            }
            catch (Refusal e)
            {
                status = e.Status;
                body = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object> { { "number", e.Number }, { "explanation", e.Message } }));
            }
            catch (Exception e)
            {
                status = 500;
                body = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object> { { "number", "1000" }, { "explanation", e.Message } }));
            }
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private object Desktop(string desktop, string user)
        {
            if (desktop == null || !desktops.ContainsKey(desktop)) throw new Refusal(404, "1001", "The desktop " + desktop + " does not exist.");
            return new Dictionary<string, object>
            {
                { "user", user },
                { "repositories", desktops[desktop].Cast<string>().Select(r => new Dictionary<string, object> { { "id", r }, { "type", repositories[r] } }) }
            };
        }

        /// <summary>
        /// The document that holds the requested id as a version, reservation or draft, else the
        /// one whose version series id is the requested vsId.
        /// </summary>
        private Document Find(HttpListenerRequest request)
        {
            string id = request.QueryString["id"], vsId = request.QueryString["vsId"], repository = request.QueryString["repository"];
            Document doc = documents.FirstOrDefault(d => d.Repository == repository && (d.Versions.Any(v => v.Id == id)
                || (d.Reservation != null && d.Reservation.Id == id) || d.VsId == id))
                ?? documents.FirstOrDefault(d => d.Repository == repository && d.VsId == vsId);
            if (doc == null) throw new Refusal(404, "1005", "The document " + id + " does not exist in " + repository + ".");
            return doc;
        }

        private Version VersionOf(HttpListenerRequest request, Document doc)
        {
            return doc.Versions.FirstOrDefault(v => v.Id == request.QueryString["id"]) ?? doc.Current;
        }

        private object Item(HttpListenerRequest request, Document doc)
        {
            Version version = VersionOf(request, doc);
            string id = version.Id, fileName = version.FileName, creator = version.Creator;
            if (request.QueryString["version"] == "reservation")
            {
                if (doc.Reservation == null) throw new Refusal(404, "1006", doc.Title + " is not checked out.");
                id = doc.Reservation.Id;
                fileName = doc.Reservation.FileName;
                creator = doc.Reservation.Creator;
            }
            return new Dictionary<string, object>
            {
                { "id", id }, { "vsId", doc.VsId }, { "name", doc.Title }, { "fileName", fileName }, { "mimeType", version.MimeType },
                { "className", "Document" }, { "isCurrentVersion", version == doc.Current }, { "isReservation", doc.Reservation != null },
                { "properties", new Dictionary<string, object> {
                    { "CurrentVersion", doc.Current.Id }, { "MajorVersionNumber", version.Major }, { "MinorVersionNumber", version.Minor }, { "Creator", creator } } }
            };
        }

        private byte[] Content(HttpListenerRequest request, Document doc, out string type, out string fileName)
        {
            string version = request.QueryString["version"];
            Version v = version == "current" ? doc.Current : VersionOf(request, doc);
            type = v.MimeType;
            fileName = v.FileName;
            if (version == "reservation" && doc.Reservation != null && doc.Reservation.Content != null) return doc.Reservation.Content;
            return v.Content;
        }

        private object Act(string action, string user, HttpListenerRequest request, Document doc)
        {
            byte[] content = new BinaryReader(request.InputStream).ReadBytes((int)request.ContentLength64);
            bool heldByUser = doc.Reservation != null && doc.Reservation.Creator.Equals(user, StringComparison.OrdinalIgnoreCase);
            if (action == "checkout")
            {
                if (doc.Reservation != null && !heldByUser)
                    throw new Refusal(409, "1021", doc.Title + " is checked out by " + doc.Reservation.Creator + ".");
                if (doc.Reservation == null) doc.Reservation = new Reservation { Id = NewId(doc), Creator = user };
            }
            else if (action == "createDraft")
            {
                doc.Draft = new Reservation { Id = NewId(doc), Creator = user, FileName = doc.Current.FileName, Content = doc.Current.Content };
            }
            else
            {
                if (!heldByUser) throw new Refusal(409, "1022", doc.Title + " is not checked out by " + user + ".");
                if (action == "cancelCheckout")
                {
                    doc.Reservation = null;
                    doc.Draft = null;
                }
                else if (action == "saveContent" && repositories[doc.Repository].Equals("cm"))
                {
                    doc.Draft = new Reservation { Id = NewId(doc), Creator = user, FileName = doc.Current.FileName, Content = content };
                }
                else if (action == "saveContent")
                {
                    doc.Reservation.Content = content;
                    doc.Reservation.FileName = doc.Current.FileName;
                }
                else if (action == "checkin")
                {
                    bool minor = request.QueryString["minor"] == "True";
                    Version current = doc.Current;
                    doc.Versions.Add(new Version
                    {
                        Id = NewId(doc), Major = minor ? current.Major : current.Major + 1, Minor = minor ? current.Minor + 1 : 0,
                        FileName = current.FileName, MimeType = current.MimeType, Creator = user, Content = content
                    });
                    doc.Reservation = null;
                    doc.Draft = null;
                }
                else throw new Refusal(404, "1002", "Unknown action " + action + ".");
            }
            return State(doc);
        }

        private object State(Document doc)
        {
            Func<Reservation, object> reservation = r => r == null ? null : new Dictionary<string, object> {
                { "id", r.Id }, { "creator", r.Creator }, { "content", r.Content == null ? null : Encoding.UTF8.GetString(r.Content) } };
            return new Dictionary<string, object>
            {
                { "vsId", doc.VsId }, { "repository", doc.Repository }, { "title", doc.Title },
                { "versions", doc.Versions.Select(v => new Dictionary<string, object> {
                    { "id", v.Id }, { "version", v.Major + "." + v.Minor }, { "creator", v.Creator }, { "content", Encoding.UTF8.GetString(v.Content) } }) },
                { "reservation", reservation(doc.Reservation) }, { "draft", reservation(doc.Draft) }
            };
        }
    }
}
