// Stand-in for the navigator client library's Item (IBM.ECM.NavigatorNet): one document of a
// repository, addressed by the id of any of its versions, its reservation or its draft.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace IBM.ECM.NavigatorNet.Model
{
    public class Item
    {
        private readonly Repository repository;
        private IDictionary<string, object> properties = new Dictionary<string, object>();

        public Item(string className, string id, Repository repository)
        {
            ClassName = className;
            Id = id;
            this.repository = repository;
        }

        public string Id { get; private set; }
        public string VsId { get; set; }
        public string Name { get; private set; }
        public string FileName { get; private set; }
        public string MimeType { get; private set; }
        public string ClassName { get; private set; }
        public bool isCurrentVersion { get; private set; }
        public bool isReservation { get; private set; }
        public long DownLoadFileTotalSize { get; private set; }

        /// <summary>
        /// Loads the item from the server: "reservation" gives the document's reservation (its
        /// FileName is null while the reservation holds no content), anything else the version
        /// with this id.
        /// </summary>
        public void getContentItem(string version)
        {
            Dictionary<string, object> item = repository.Desktop.Call("GET", "item", Query(version), null);
            Id = (string)item["id"];
            VsId = (string)item["vsId"];
            Name = (string)item["name"];
            FileName = (string)item["fileName"];
            MimeType = (string)item["mimeType"];
            ClassName = (string)item["className"];
            isCurrentVersion = (bool)item["isCurrentVersion"];
            isReservation = (bool)item["isReservation"];
            properties = (Dictionary<string, object>)item["properties"];
        }

        public IDictionary<string, object> getProperties()
        {
            return properties;
        }

        public void Checkout()
        {
            Act("checkout", null, null);
        }

        public void CreateDraft()
        {
            Act("createDraft", null, null);
        }

        public void CancelCheckout()
        {
            Act("cancelCheckout", null, null);
        }

        /// <summary>
        /// Checks the file in as the document's new version, a minor or a major one.
        /// </summary>
        public void Checkin(string filePath, bool minor)
        {
            Act("checkin", "&minor=" + minor, filePath);
        }

        /// <summary>
        /// Puts the file's content into the document's reservation (p8) or draft (cm), which stays
        /// checked out.
        /// </summary>
        public void SaveContent(string filePath)
        {
            Act("saveContent", null, filePath);
        }

        /// <summary>
        /// The content of this version, or with latest that of the current version; the caller
        /// writes the stream to filePath and closes it.
        /// </summary>
        public Stream GetContentStream(ref string filePath, bool readOnly, bool latest)
        {
            return Content(latest ? "current" : null);
        }

        public Stream GetReservationContentStream(ref string filePath, bool readOnly)
        {
            return Content("reservation");
        }

        private Stream Content(string version)
        {
            HttpWebResponse response = repository.Desktop.Send("GET", "content", Query(version), null);
            DownLoadFileTotalSize = response.ContentLength;
            return response.GetResponseStream();
        }

        private void Act(string action, string query, string filePath)
        {
            byte[] body = filePath == null ? null : File.ReadAllBytes(filePath);
            repository.Desktop.Call("POST", action, Query(null) + query, body);
        }

        private string Query(string version)
        {
            return "&repository=" + Uri.EscapeDataString(repository.Id) + "&id=" + Uri.EscapeDataString(Id ?? "")
                + (VsId == null ? "" : "&vsId=" + Uri.EscapeDataString(VsId)) + (version == null ? "" : "&version=" + version);
        }
    }
}
