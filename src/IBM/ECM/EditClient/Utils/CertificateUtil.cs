/*
 * Decrypts a file with a fixed layout and checks its integrity. The input starts with a 16-byte IV
 * and a 16-byte salt in the clear; the salt and the password give a 256-bit Rijndael key through
 * CreateRijndael. The decrypted stream holds the 8-byte plaintext length, an 8-byte tag that must
 * equal CHECK_TAG, the plaintext, then its SHA-256 hash. DecryptFile copies the plaintext in
 * BUFFER_SIZE chunks while hashing it, then compares the stored hash and the byte count.
 */
using System;
using System.IO;
using System.Security.Cryptography;
namespace IBM.ECM.EditClient.Utils
{
    public class CertificateUtil
    {
        
        /// <summary>
        /// The type DecryptFile throws for a wrong tag, hash, size or key, so callers can catch all
        /// of these as one.
        /// </summary>
        public class CertificateEncryptException : ApplicationException
        {
            public CertificateEncryptException(string msg)
                : base(msg)
            {
            }
        }
        /// <summary>
        /// Expected value of the second header field after decryption; any other value ends
        /// decryption as a damaged file.
        /// </summary>
        public const UInt64 CHECK_TAG = 18158797384510146219UL;
        /// <summary>
        /// Chunk size for copying plaintext; the last chunk carries whatever remains of the header
        /// length.
        /// </summary>
        public const int BUFFER_SIZE = 128 * 1024;
        /// <summary>
        /// Compares element by element; arrays of different lengths are unequal.
        /// </summary>
        private static bool CheckByteArrays(byte[] b1, byte[] b2)
        {
            if (b1.Length == b2.Length)
            {
                for (int i = 0; i < b1.Length; ++i)
                {
                    if (b1[i] != b2[i])
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }
        public static string passwordForEncrypt = "<CERTIFICATE_PASSWORD>";
           
        /// <summary>
        /// Derives 32 key bytes from password and salt with SHA256 and 1000 iterations, so the same
        /// pair always gives the same key. The IV is left to the caller, who sets it from the file
        /// header.
        /// </summary>
        public static SymmetricAlgorithm CreateRijndael(string password, byte[] salt)
        {
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(password, salt, "SHA256", 1000);
            SymmetricAlgorithm sma = Rijndael.Create();
           
            sma.KeySize = 256;
            sma.Key = pdb.GetBytes(32);
            sma.Padding = PaddingMode.PKCS7;
            return sma;
        }
        public static void DecryptFile(string inFile, string outFile, string password)
        {
            using (FileStream fsIn = File.OpenRead(inFile), fsOut = File.Create(outFile))
            {
                long fsInLen = fsIn.Length;
                byte[] bBuffer = new byte[BUFFER_SIZE];
                int iRead = -1;
                int iBytesRead = 0;
                int iBytesWrite = 0;
                byte[] bIV = new byte[16];
                // The IV and salt are read from the raw stream before the CryptoStream wraps it,
                // in that order.
                fsIn.Read(bIV, 0, 16);
                byte[] bSalt = new byte[16];
                fsIn.Read(bSalt, 0, 16);
                var sma = CreateRijndael(password, bSalt);
                sma.IV = bIV;

                iBytesRead = 32;     // the first 32 byte was iv(16) and salt(16), iBytesRead had read them
                long unencryptedSize = -1;
                var hashAlgorithm = SHA256.Create();
                try
                {
                    using (var cs = new CryptoStream(fsIn, sma.CreateDecryptor(), CryptoStreamMode.Read))
                    {
                        using (var hashStream = new CryptoStream(Stream.Null, hashAlgorithm, CryptoStreamMode.Write))
                        {
                            BinaryReader br = new BinaryReader(cs);
                            // The length and tag are read through the decrypting stream, so they
                            // are part of the ciphertext.
                            unencryptedSize = br.ReadInt64();
                            UInt64 tag = br.ReadUInt64();
                            if (CHECK_TAG != tag)
                            {
                                throw new CertificateEncryptException("The file is damaged");
                            }
                            // For example, a length of 300000 with BUFFER_SIZE 131072 gives 2 full
                            // chunks and a last chunk of 37856 bytes.
                            long numberOfChunks = unencryptedSize / BUFFER_SIZE;
                            long lastChunkSize = unencryptedSize % BUFFER_SIZE;
                            for (long i = 0; i < numberOfChunks; ++i)
                            {
                                // Each pass writes and hashes exactly the bytes this Read
                                // returned, and iBytesWrite totals them for the size check at the
                                // end.
                                iRead = cs.Read(bBuffer, 0, bBuffer.Length);
                                fsOut.Write(bBuffer, 0, iRead);
                                hashStream.Write(bBuffer, 0, iRead);
                                iBytesRead += iRead;
                                iBytesWrite += iRead;
                            }
                            if (lastChunkSize > 0)
                            {
                                iRead = cs.Read(bBuffer, 0, (int)lastChunkSize);
                                fsOut.Write(bBuffer, 0, iRead);
                                hashStream.Write(bBuffer, 0, iRead);
                                iBytesRead += iRead;
                                iBytesWrite += iRead;
                            }
                            hashStream.Flush();
                            // Closing the hash stream runs the final hash block, which makes
                            // hashAlgorithm.Hash available below.
                            hashStream.Close();

                            fsOut.Flush();
                            // The output file is complete before the hash check, so it is already
                            // written and left in place when that check fails.
                            fsOut.Close();
                            byte[] computedHash = hashAlgorithm.Hash;
                            byte[] hashPrefix = new byte[hashAlgorithm.HashSize / 8];
                            // The stored hash follows the plaintext: 256 / 8 = 32 bytes for
                            // SHA-256.
                            iRead = cs.Read(hashPrefix, 0, hashPrefix.Length);
                            if (hashPrefix.Length != iRead || !CheckByteArrays(hashPrefix, computedHash))
                            {
                                throw new CertificateEncryptException("The file is damaged");
                            }
                        }

                    }
                }
                catch (CryptographicException)
                {
                    // A wrong key surfaces as a padding error when the stream is closed, which would
                    // otherwise replace the tag or hash check above.
                    throw new CertificateEncryptException("The file is damaged");
                }
                // Runs after the decrypting streams have closed, comparing the bytes actually
                // copied with the length from the header.
                if (iBytesWrite != unencryptedSize)
                {
                    throw new CertificateEncryptException("The file size is not correct");
                }
            }
        }
    }
}
