/*
 * Entry point that starts the edit HTTP service and returns zero.
 */
namespace IBM.ECM.EditClient.HttpServer
{
    public class TestMain
    {
        public static int Main(string[] args) {
            ICNEditHttpService.startService();
            return 0;
        }
    }
}
