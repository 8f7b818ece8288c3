// Stand-in for the navigator client library's ClassProperty (IBM.ECM.NavigatorNet): settings of
// the library.
namespace IBM.ECM.NavigatorNet.Util
{
    public class ClassProperty
    {
        /// <summary>
        /// While false, the server's certificate is not checked.
        /// </summary>
        public static bool VALIDATE_SSL_CERTIFICATE = false;
    }
}
