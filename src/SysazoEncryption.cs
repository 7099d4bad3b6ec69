/*
 * Encodes text as a reversed hex string and decodes it back: each character is XORed with 9000,
 * and only its low byte is kept as two hex digits. Characters above 255 do not round-trip, and
 * decoding failures return the input unchanged.
 */
using System;
using System.Linq;
using System.Text;

namespace DDCExchangeMB
{
    public static class SysazoEncryption
    {
        public static string EncryptString(string input)
        {
            string encryptedString = string.Empty;
            try
            {
                int StrLength = input.Length;

                for (int i = 0; i < StrLength; i++)
                {
                    UInt16 k = (UInt16)input[i];
                    k = (UInt16)(k ^ 9000);

                    // Only the low byte survives, so 'A' (0x41) becomes 0x69, written "69".
                    Byte hb = (Byte)(k);

                    encryptedString += hb.ToString("X2");
                }
                // Reversing the whole string also swaps each pair's digits, so "69" is stored as
                // "96".
                encryptedString = new string(encryptedString.Reverse().ToArray());
            }
            catch { }
            // A null input throws inside the try and yields an empty string.
            return encryptedString;
        }
        public static string DecryptString(string inputString)
        {
            StringBuilder dest = new StringBuilder();
            try
            {
                string myInput = "";
                foreach (char cTemp in inputString.Reverse())
                {
                    myInput = myInput + cTemp;
                }
                // An odd digit count makes Substring throw on the last character.
                while (myInput.Length != 0)
                {
                    string sCurr = myInput.Substring(0, 2);
                    myInput = myInput.Substring(2);
                    long ix = Convert.ToInt64(sCurr, 16);
                    Int32 iVal = Convert.ToInt32(ix);
                    // "69" parses to 0x69, and the XOR gives 0x2341; the byte cast keeps 0x41,
                    // giving 'A' again.
                    iVal = iVal ^ 9000;
                    Byte[] binput = new byte[] { (Byte)iVal };
                    byte[] bOutput = Encoding.Convert(Encoding.Latin1, Encoding.Unicode, binput);
                    dest.Append(Convert.ToChar(bOutput[0]));
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("Could not find any recognizable digits."))
                {
                    return inputString;
                }
                else
                {
                    // Both branches return the input unchanged, so malformed hex passes through as
                    // if it were plain text.
                    return inputString;
                }
            }
            return dest.ToString();
        }
    }
}
