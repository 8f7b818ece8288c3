// Stand-in for the navigator client library's Crypt (IBM.ECM.NavigatorNet): hashing helpers.
using System.Security.Cryptography;
using System.Text;

namespace IBM.ECM.NavigatorNet.Util
{
    public class Crypt
    {
        public static string CalculateMD5Hash(string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in md5.ComputeHash(Encoding.ASCII.GetBytes(input)))
                {
                    sb.Append(b.ToString("X2"));
                }
                return sb.ToString();
            }
        }
    }
}
