/*
 * Checks the program's local HTTP service from outside: the health check, the host check on
 * setInterval, logon saving a desktop and credentials, and the reply to a body that is not JSON.
 * Saved settings are read straight from .Desktop.xml in the program's folder.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using IBM.ECM.EditClient.Utils;
using IBM.ECM.EditClient.XML;
using Xunit;

namespace EditClient.Tests
{
    public class ServiceTests
    {
        public ServiceTests()
        {
            TestEnvironment.Init();
        }

        private static XElement Saved(string list, string url)
        {
            XDocument xml = XDocument.Load(Path.Combine(ICNEditUtils.ICNEditFolder(), ".Desktop.xml"));
            // Element names are matched by local name only, so XML namespaces don't matter. The
            // result is null when no entry of that list has the URL.
            return xml.Descendants().Where(e => e.Name.LocalName == list).Elements()
                .FirstOrDefault(e => e.Elements().Any(f => f.Name.LocalName == "NavigatorURL" && f.Value == url));
        }

        [Fact]
        public void HealthCheckAnswersLocalhostAndRefusesAnotherHost()
        {
            Assert.Equal("Edit is available now!", TestEnvironment.Send("GET", "/", "localhost:13553", null, null).Trim());
            Assert.Equal("Only localhost is acceptted, but host was portal.test.",
                TestEnvironment.Send("GET", "/", "portal.test", null, null).Trim());
        }

        [Fact]
        public void SetIntervalSavesTheIntervalForTheReferersUrlFromLocalhostOnly()
        {
            // Host localhost is accepted, and the saved URL is the referer without its query
            // string. The second call comes from host portal.test and must leave nothing saved.
            TestEnvironment.Send("GET", "/setInterval?editFilesCleanupInterval=7", "localhost", "http://portal.test/navigator/?desktop=default", null);
            TestEnvironment.Send("GET", "/setInterval?editFilesCleanupInterval=8", "portal.test", "http://other.test/navigator/", null);

            XElement saved = Saved("CleanupIntervalINFOList", "http://portal.test/navigator/");
            Assert.Equal("7", saved.Elements().Single(e => e.Name.LocalName == "Interval").Value);
            Assert.Null(Saved("CleanupIntervalINFOList", "http://other.test/navigator/"));
        }

        [Fact]
        public void LogonWithPasswordAddsTheDesktopAndSavesCredentials()
        {
            Assert.Equal("{Status: OK}", TestEnvironment.Logon("http://portal.test/logon", "Carol", "carol-pw").Trim());

            XElement saved = Saved("DesktopINFOList", "http://portal.test/logon");
            // The user typed as Carol is expected to be saved as carol.
            Assert.Equal("carol", saved.Elements().Single(e => e.Name.LocalName == "UserName").Value);
            DesktopINFO desktop = new DesktopINFO { NavigatorURL = "http://portal.test/logon", DesktopId = "default", UserName = "carol" };
            // The password is read back through CredentialsUtil into the DesktopINFO passed in.
            CredentialsUtil.GetCredentials(desktop);
            Assert.Equal("carol-pw", desktop.Password);
        }

        [Fact]
        public void PostWhoseBodyIsNotJsonIsAnInternalError()
        {
            Assert.Equal("{Status: Internal Error}", TestEnvironment.Send("POST", "/", "localhost", null, "not json").Trim());
        }
    }
}
