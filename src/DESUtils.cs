/*
 * Keeps one string in account.db beside the executable, wrapped in two DES layers that use the
 * same fixed key and IV. EncryptFile runs the text through Encode (DES, then Base64) and writes
 * the ASCII of that Base64 through a second DES encryptor into the file, replacing any earlier
 * content. DecryptFile removes the outer layer while reading the file and hands the resulting text
 * to Decode. Errors are printed to the console and turned into a fallback return value instead of
 * being thrown.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Telvador
{
    public class DESUtils
    {
        // 8 length (64bit) string
        private const string KEY = "SETKEY01";
        /// <summary>
        /// Used as the DES IV; like KEY it must yield exactly 8 ASCII bytes, which is both the DES
        /// key size and the block size.
        /// </summary>
        private const string VECTOR = "SETIV001";

        // 账户信息存储文件名
        private const string ACCOUNT_FILE = "account.db";

        /// <summary>
        /// Encrypts with the provider's default CBC mode and PKCS7 padding, the text being written
        /// as UTF-8 by the StreamWriter, and returns Base64. A 5-byte input pads to one 8-byte
        /// block, giving 12 Base64 characters. On any exception the input string comes back
        /// unchanged.
        /// </summary>
        private static string Encode(string data)
        {
            byte[] key = Encoding.ASCII.GetBytes(KEY);
            byte[] vector = Encoding.ASCII.GetBytes(VECTOR);

            try
            {
                DESCryptoServiceProvider desc = new DESCryptoServiceProvider();
                MemoryStream memoryStream = new MemoryStream();
                CryptoStream cryptoStream = new CryptoStream(memoryStream, desc.CreateEncryptor(key, vector), CryptoStreamMode.Write);
                StreamWriter writer = new StreamWriter(cryptoStream);
                writer.Write(data);
                writer.Flush();
                // The writer is flushed into the crypto stream first, then FlushFinalBlock emits
                // the padded last block; reading the buffer before this would miss that block.
                cryptoStream.FlushFinalBlock();
                // GetBuffer returns the whole backing array, which can be longer than the data
                // written, so only Length bytes are encoded.
                string result = Convert.ToBase64String(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);
                writer.Close();
                cryptoStream.Close();

                return result;
            }
            catch (Exception err)
            {
                Console.WriteLine(err.ToString());
                return data;
            }
        }

        /// <summary>
        /// Reverses Encode: Base64 to bytes, DES-decrypt, read back as text. Null input gives null,
        /// and so does invalid Base64 or a padding error, after the exception is printed.
        /// </summary>
        private static string Decode(string data)
        {
            if (data == null)
            {
                return null;
            }

            byte[] key = Encoding.ASCII.GetBytes(KEY);
            byte[] vector = Encoding.ASCII.GetBytes(VECTOR);

            try
            {
                byte[] inputByteArray = Convert.FromBase64String(data);
                DESCryptoServiceProvider desc = new DESCryptoServiceProvider();
                CryptoStream cryptoStream = new CryptoStream(new MemoryStream(inputByteArray), desc.CreateDecryptor(key, vector), CryptoStreamMode.Read);
                StreamReader reader = new StreamReader(cryptoStream);
                string result = reader.ReadToEnd();
                reader.Close();
                cryptoStream.Close();

                return result;
            }
            catch (Exception err)
            {
                Console.WriteLine(err.ToString());
                return null;
            }
        }

        /// <summary>
        /// FileMode.Create truncates an existing file. If Encode fails it returns its input, so the
        /// file then holds that text under the outer layer only.
        /// </summary>
        public static void EncryptFile(string password)
        {
            byte[] key = Encoding.ASCII.GetBytes(KEY);
            byte[] vector = Encoding.ASCII.GetBytes(VECTOR);

            try
            {
                using (FileStream fileStream = new FileStream(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ACCOUNT_FILE), FileMode.Create, FileAccess.Write))
                {
                    DESCryptoServiceProvider desc = new DESCryptoServiceProvider();
                    CryptoStream cryptoStream = new CryptoStream(fileStream, desc.CreateEncryptor(key, vector), CryptoStreamMode.Write);
                    // Encode's Base64 output contains only ASCII characters, so ASCII encoding
                    // loses nothing here.
                    byte[] input = Encoding.ASCII.GetBytes(Encode(password));
                    cryptoStream.Write(input, 0, input.Length);
                    // Closing the crypto stream writes the final padded block, so it has to happen
                    // before the file stream is closed.
                    cryptoStream.Close();
                    fileStream.Close();
                }
            }
            catch (Exception err)
            {
                Console.WriteLine(err.ToString());
            }
        }

        /// <summary>
        /// Returns null when the file is missing or unreadable or when the inner Decode fails.
        /// </summary>
        public static string DecryptFile()
        {
            byte[] key = Encoding.ASCII.GetBytes(KEY);
            byte[] vector = Encoding.ASCII.GetBytes(VECTOR);

            try
            {
                using (FileStream fileStream = new FileStream(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ACCOUNT_FILE), FileMode.Open, FileAccess.Read))
                {
                    DESCryptoServiceProvider desc = new DESCryptoServiceProvider();
                    CryptoStream cryptoStream = new CryptoStream(fileStream, desc.CreateDecryptor(key, vector), CryptoStreamMode.Read);
                    // The outer layer yields the Base64 text that EncryptFile wrote; Decode then
                    // removes the inner layer.
                    string output = Decode(new StreamReader(cryptoStream).ReadToEnd());
                    fileStream.Close();
                    cryptoStream.Close();

                    return output;
                }
            }
            catch (Exception err)
            {
                Console.WriteLine(err.ToString());
                return null;
            }
        }
    }
}
