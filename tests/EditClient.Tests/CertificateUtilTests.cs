/*
 * Checks CertificateUtil.DecryptFile against a file the test encrypts itself, using
 * CertificateUtil's own key setup and check tag. The round trip covers the layout DecryptFile
 * reads and its refusal of a wrong password.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using IBM.ECM.EditClient.Utils;
using Xunit;

namespace EditClient.Tests
{
    public class CertificateUtilTests
    {
        /// <summary>
        /// Writes a file in DecryptFile's layout: IV, salt, then encrypted size, tag, data and the
        /// data's SHA-256.
        /// </summary>
        private static string Encrypt(byte[] data, string password)
        {
            string file = Path.GetTempFileName();
            byte[] iv = new byte[16], salt = new byte[16];
            // The IV and salt are written unencrypted at the head of the file, so the fixed seeds
            // only make every run repeatable; the password must still match.
            new Random(1).NextBytes(iv);
            new Random(2).NextBytes(salt);
            SymmetricAlgorithm sma = CertificateUtil.CreateRijndael(password, salt);
            sma.IV = iv;
            using (FileStream fs = File.Create(file))
            {
                fs.Write(iv, 0, 16);
                fs.Write(salt, 0, 16);
                using (CryptoStream cs = new CryptoStream(fs, sma.CreateEncryptor(), CryptoStreamMode.Write))
                using (BinaryWriter w = new BinaryWriter(cs))
                {
                    w.Write((long)data.Length);
                    w.Write(CertificateUtil.CHECK_TAG);
                    w.Write(data);
                    w.Write(SHA256.Create().ComputeHash(data));
                }
            }
            return file;
        }

        [Fact]
        public void DecryptFileRestoresTheDataAndRefusesAWrongPassword()
        {
            byte[] data = Encoding.UTF8.GetBytes(new string('c', 300000));
            string encrypted = Encrypt(data, "secret"), output = Path.GetTempFileName();
            // The output starts as 400000 zero bytes, more than the 300000 decrypted ones, so the
            // equality below also shows that DecryptFile leaves no stale bytes after the data.
            File.WriteAllBytes(output, new byte[400000]);

            CertificateUtil.DecryptFile(encrypted, output, "secret");
            Assert.Equal(data, File.ReadAllBytes(output));

            Assert.Throws<CertificateUtil.CertificateEncryptException>(() => CertificateUtil.DecryptFile(encrypted, output, "wrong"));
        }
    }
}
