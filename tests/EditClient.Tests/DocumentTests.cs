/*
 * Runs the program end to end through its local service against NavigatorServer, covering checkout
 * and download, refusals, the credentials dialog, progress drawing, the daemon's upload and
 * back-off, and cleanup. Each test checks both the program's tracked entries and files and the
 * server's /state record. Work finishes on other threads, so most checks poll with
 * TestEnvironment.WaitFor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using IBM.ECM.EditClient.Core;
using IBM.ECM.EditClient.Daemon;
using IBM.ECM.EditClient.Utils;
using IBM.ECM.EditClient.XML;
using Xunit;

namespace EditClient.Tests
{
    public class DocumentTests
    {
        private static readonly string Url = TestEnvironment.NavigatorURL;

        public DocumentTests()
        {
            TestEnvironment.Init();
        }

        private static Dictionary<string, object> LastVersion(string navigatorURL, string vsId)
        {
            return ((ArrayList)TestEnvironment.ServerDocument(navigatorURL, vsId)["versions"]).Cast<Dictionary<string, object>>().Last();
        }

        private static string Hash(string path)
        {
            return FileUtils.ComputeSHAHash(new FileInfo(path));
        }

        [Fact]
        public void EditChecksOutTheCurrentVersionDownloadsAndTracksIt()
        {
            // The request names report-0.1, yet the entry must hold report-1.0 with needMinor
            // false.
            TestEnvironment.Request(Url, "alice", "P8OS", "report-0.1", "edit");

            DocumentINFO entry = TestEnvironment.WaitForEntry(e => e.DocVsId == "report");
            string path = ICNEditUtils.DocPath(entry);
            Assert.Equal("report-1.0", entry.DocId);
            Assert.False(entry.needMinor);
            Assert.Equal("alice", ((Dictionary<string, object>)TestEnvironment.ServerDocument(Url, "report")["reservation"])["creator"]);
            Assert.Equal(Path.Combine(ICNEditUtils.EditDocumentFolder(), entry.DocFolder), Path.GetDirectoryName(path));
            Assert.Equal("Quarterly report\n", File.ReadAllText(path));
            Assert.Equal(Hash(path), entry.checkSum);
            // The tracking file can lag behind the in-memory entry, so it is polled until it holds
            // the checksum.
            TestEnvironment.WaitFor(() => File.ReadAllText(Path.Combine(ICNEditUtils.ICNEditFolder(), ".FileTracking.xml")).Contains(entry.checkSum));
        }

        [Fact]
        public void OpenGivesAReadOnlyTrackedCopyWithoutCheckout()
        {
            TestEnvironment.Request(Url, "alice", "CMOS", "memo-1", "open");

            DocumentINFO entry = TestEnvironment.WaitForEntry(e => e.DocVsId == "memo");
            Assert.Equal("open", entry.DocMode);
            Assert.True(new FileInfo(ICNEditUtils.DocPath(entry)).IsReadOnly);
            Assert.Null(TestEnvironment.ServerDocument(Url, "memo")["reservation"]);
            Assert.Null(TestEnvironment.ServerDocument(Url, "memo")["draft"]);
        }

        [Fact]
        public void ExecutableAndRefusedCheckoutAreNotDownloaded()
        {
            // NavigatorServer answers alice's checkout of locked with 409 because bob holds its
            // reservation, so neither request may leave a tracked copy for her.
            foreach (string docId in new[] { "setup-1.0", "locked-1.0" })
            {
                ICNEditAction action = new ICNEditAction { navigatorURL = Url, desktopId = "default", repositoryId = "P8OS", userId = "alice", docId = docId, mode = "edit" };
                // The checks follow with no wait, so they rely on processAction having finished
                // its work when it returns.
                action.processAction();
            }

            Assert.DoesNotContain(TestEnvironment.Entries(), e => e.DocVsId == "setup" || (e.DocVsId == "locked" && e.userID == "alice"));
            Assert.Equal("bob", ((Dictionary<string, object>)TestEnvironment.ServerDocument(Url, "locked")["reservation"])["creator"]);
        }

        [Fact]
        public void CredentialsDialogEnablesOkWithAPasswordAndGoesOn()
        {
            // bob only gets a desktop entry with UseSSO set and never a logon, so his edit request
            // is expected to show the credentials dialog.
            DesktopXML.Instance().AddDesktopInfotoList(new DesktopINFO { NavigatorURL = Url, DesktopId = "default", UserName = "bob", UseSSO = true });
            TestEnvironment.Request(Url, "bob", "P8OS", "locked-1.0", "edit");

            ICNDesktopCredential dialog = null;
            TestEnvironment.WaitFor(() => (dialog = Application.OpenForms.OfType<ICNDesktopCredential>().FirstOrDefault()) != null);
            // The controls are private fields read by name, so renaming btnOk or
            // txt_desktopPassword breaks this test.
            Func<string, object> control = name => typeof(ICNDesktopCredential).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
            Button ok = (Button)control("btnOk");
            bool enabledBefore = true, enabledAfter = false;
            // Windows Forms controls are touched on the dialog's own thread, and Invoke blocks
            // until the delegate has run.
            dialog.Invoke((MethodInvoker)delegate
            {
                enabledBefore = ok.Enabled;
                ((TextBox)control("txt_desktopPassword")).Text = "bob-pw";
                enabledAfter = ok.Enabled;
                ok.PerformClick();
            });

            Assert.False(enabledBefore);
            Assert.True(enabledAfter);
            Assert.False(DesktopXML.Instance().DesktopINFOList.Single(d => d.UserName == "bob").UseSSO);
            DocumentINFO entry = TestEnvironment.WaitForEntry(e => e.DocVsId == "locked");
            // bob holds locked's reservation, so the server lets his checkout through and the
            // download goes on after the dialog.
            Assert.Equal("Held by another user\n", File.ReadAllText(ICNEditUtils.DocPath(entry)));
        }

        [Fact]
        public void DownloadProgressIsDrawnToTheBarsWidthWhenOnlyPartIsRepainted()
        {
            using (NewProgressBar bar = new NewProgressBar { Width = 200, Height = 20, Maximum = 100, Value = 50 })
            using (Bitmap bitmap = new Bitmap(200, 20))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                // The clip rectangle covers only x 100 to 199. Value 50 of 100 over the full
                // 200-pixel width fills 100 pixels, so x 90 must be cyan and x 105 must not be. A
                // fill sized from the clip rectangle's 100 pixels would miss x 90.
                typeof(NewProgressBar).GetMethod("OnPaint", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(bar, new object[] { new PaintEventArgs(graphics, new Rectangle(100, 0, 100, 20)) });
                Assert.Equal(Color.FromArgb(0, 255, 255).ToArgb(), bitmap.GetPixel(90, 10).ToArgb());
                Assert.NotEqual(Color.FromArgb(0, 255, 255).ToArgb(), bitmap.GetPixel(105, 10).ToArgb());
            }
        }

        [Fact]
        public void DaemonUploadsChangesBacksOffRetriesAndExpires()
        {
            string url = "http://127.0.0.1:19081/navigator";
            // This test uses its own server on port 19081, loaded fresh from the seed, so newdoc's
            // new versions stay out of the shared server.
            NavigatorServer.Server server = new NavigatorServer.Server(19081, TestEnvironment.Seed);
            server.Start();
            TestEnvironment.Logon(url, "alice", "alice-pw");
            TestEnvironment.Request(url, "alice", "P8OS", "newdoc-0.1", "edit");
            DocumentINFO entry = TestEnvironment.WaitForEntry(e => e.NavigatorURL == url);
            string path = ICNEditUtils.DocPath(entry);
            Assert.True(entry.needMinor);

            File.AppendAllText(path, "edited\n");
            // A minor checkin keeps the major number and adds one to the minor, so 0.1 becomes
            // 0.2.
            TestEnvironment.WaitFor(() => (string)LastVersion(url, "newdoc")["version"] == "0.2");
            Assert.Equal(File.ReadAllText(path), LastVersion(url, "newdoc")["content"]);
            TestEnvironment.WaitFor(() => entry.checkSum == Hash(path));
            // The server's checkin clears the reservation, so a reservation here means the program
            // checked the document out again after uploading.
            Assert.NotNull(TestEnvironment.ServerDocument(url, "newdoc")["reservation"]);

            server.Stop();
            File.AppendAllText(path, "offline\n");
            TestEnvironment.WaitFor(() => entry.failureTimes == 1);
            Assert.InRange(entry.processTime, DateTime.Now.AddSeconds(50), DateTime.Now.AddMinutes(1));

            // The restarted server reloads the seed and holds no sessions, so the retried upload
            // needs a new logon.
            server = new NavigatorServer.Server(19081, TestEnvironment.Seed);
            server.Start();
            // The wait below allows 30 seconds against a back-off of about a minute, so it relies
            // on Retry making the daemon try again at once.
            global::EditClient.MainAppContext.Retry = true;
            TestEnvironment.WaitFor(() => entry.failureTimes == 0 && entry.checkSum == Hash(path));
            Assert.Equal(File.ReadAllText(path), LastVersion(url, "newdoc")["content"]);

            // An interval of 0 for this URL should expire the entry on the daemon's next pass,
            // removing both its folder and its tracking entry.
            TestEnvironment.Send("GET", "/setInterval?editFilesCleanupInterval=0", "localhost", url, null);
            TestEnvironment.WaitFor(() => !Directory.Exists(Path.GetDirectoryName(path)) && !TestEnvironment.Entries().Contains(entry));
            server.Stop();
        }

        [Fact]
        public void CleanTempFolderRemovesEveryDocumentFolder()
        {
            Directory.CreateDirectory(Path.Combine(ICNEditUtils.EditDocumentFolder(), "untracked"));

            // The daemon is expected to clear the flag once its cleanup is done, which ends the
            // wait.
            ICNTempFilesCleanProgram.IsTempFilesCleanedImmediately = true;
            TestEnvironment.WaitFor(() => !ICNTempFilesCleanProgram.IsTempFilesCleanedImmediately);

            Assert.Empty(Directory.GetDirectories(ICNEditUtils.EditDocumentFolder()));
        }
    }
}
