/*
 * Turns a string into uppercase hexadecimal DES ciphertext and back, using the key and IV
 * constants encoded as UTF-8. Both directions return an empty string for empty input. On any
 * failure they hand back their input unchanged, so a caller cannot tell a failed call from a
 * successful one by the result alone.
 */
using System.Text;
using System.Security.Cryptography;
using System;


namespace MySecurity
{
    static class MyDES
    {
        //const related to the cryptographic key to use
        private const string key = "CHANGEME";
        private const string iv = "IVCHANGE";

        public static string EncryptDES(string original)
        {
            if (String.IsNullOrEmpty(original))
                return "";

            //encrypt the password using DES
            try
            {
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                des.Key = ASCIIEncoding.UTF8.GetBytes(key);
                des.IV = ASCIIEncoding.UTF8.GetBytes(iv);

                //step 1. set an encoding
                byte[] inputByteArray = ASCIIEncoding.UTF8.GetBytes(original);

                // The transform uses the provider's default CBC mode and PKCS7 padding, so the
                // output fills whole 8-byte blocks: 5 input bytes give one block, which prints as
                // 16 hex characters with the dashes removed.
                return BitConverter.ToString(des.CreateEncryptor().TransformFinalBlock(inputByteArray,
                    0, inputByteArray.Length)).Replace("-", string.Empty);
            }
            catch{ return original; }
        }

        public static string DecryptDES(string hexString)
        {
            if (String.IsNullOrEmpty(hexString))
                return "";

            try
            {
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                des.Key = ASCIIEncoding.UTF8.GetBytes(key);
                des.IV = ASCIIEncoding.UTF8.GetBytes(iv);

                // Each pair of hex characters becomes one byte; with an odd length the last
                // character is ignored.
                byte[] bytesTmp = new byte[hexString.Length / 2];
                for (int idx = 0, i = 0; i < hexString.Length / 2; i++)
                {
                    bytesTmp[i] = byte.Parse(hexString[idx].ToString() + hexString[idx + 1].ToString(),
                        System.Globalization.NumberStyles.HexNumber);
                    idx += 2;
                }

                System.Security.Cryptography.ICryptoTransform ct = des.CreateDecryptor();

                return ASCIIEncoding.UTF8.GetString(ct.TransformFinalBlock(bytesTmp, 0, bytesTmp.Length));
            }
            catch { return hexString; }
        }
    }
}
