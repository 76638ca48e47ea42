/*
 * Small helpers: the Action choice used by PolicyChoices, hyphen-less GUID generation with a
 * conversion to the hyphenated form, a reversible key-based string encoding that turns each byte
 * into two characters, and a lenient string-to-double parser that takes the first non-digit as the
 * decimal separator.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace CymeVio
{
    #region Enums
    public enum Action
    {
        Ignore,
        Overwrite,
        Create
    }
    #endregion

    #region GUID
    //************************************************************************
    // Utility class for GUIDs, string encryption and conversions
    //************************************************************************
    public class Utils
    {
        public Utils()
        {
        }

        /// <summary>
        /// "N" gives 32 hex digits with no hyphens; Users.AddNewUser stores this as a user id, and
        /// ConvertGuidToLinesFormat restores the 8-4-4-4-12 form.
        /// </summary>
        public string GenerateGUID()
        {
            return System.Guid.NewGuid().ToString("N");
        }
        #endregion

        #region Encryption
        //***********************************************************************
        // Description: Decrypts given string with a given key
        // Parameters: Key - Key for decryption
        //             String - String that needs to be decrypted
        // Returns: Decrypted string
        //*********************************************************************** 
        public string DecryptStr(string Key, string Data)
        {
            try
            {
                // Each pair of input characters yields one output byte, so the result array is
                // half the input length.
                byte[] arEncrypt = System.Text.Encoding.ASCII.GetBytes(Data);
                byte[] result = new byte[arEncrypt.Length / 2];
                int keyIndex = 0;
                int index = 0;
                while (index < arEncrypt.Length)
                {
                    // The low two bits of the first character, after subtracting 33, give the
                    // quotient by 90; EncryptStr may write 3 in place of 2, which is folded back
                    // below.
                    int arMode = (arEncrypt[index++] - 33) & 3;
                    if (arEncrypt[index] != 0)
                    {
                        int p2 = arEncrypt[index++] - 33;
                        if (arMode == 3) arMode = 2;
                        // Rebuilds the byte as quotient*90 + remainder, e.g. mode 2 with remainder
                        // 20 gives 200, then subtracts the key character, wrapping modulo 256
                        // through the byte cast.
                        Byte encodedByte = (byte)((arMode * 90 + p2));
                        if (Key[0] != 0)
                        {
                            encodedByte -= (byte)Key[keyIndex];
                            // After both characters of a pair are consumed, index is even, so the
                            // pair at input positions 0-1 fills result[0].
                            result[(index / 2) - 1] = encodedByte;
                            keyIndex++;
                            // The key is reused cyclically, as in EncryptStr, so both sides must
                            // use the same key.
                            if (keyIndex == Key.Length) keyIndex = 0;
                        }
                    }
                }

                // The bytes are read as UTF-16 little-endian, the encoding EncryptStr starts from,
                // so every two result bytes become one character.
                char[] chars = new char[System.Text.Encoding.Unicode.GetCharCount(result, 0, result.Length)];

                System.Text.Encoding.Unicode.GetChars(result, 0, result.Length, chars, 0);

                return new String(chars);
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error decrypting string: " + ex.Message);
                return "";
            }
        }

        //***********************************************************************
        // Description: Encrypts given string with a given key
        // Parameters: Key - Key for encryption
        //             String - String that needs to be encrypted
        // Returns: Encrypted string
        //***********************************************************************
        public string EncryptStr(string Key, string Data)
        {
            try
            {
                if (Data == null ||
                    Data.Length == 0)
                {
                    GfiLogging.GFILog.LogError("The data to be encoded is empty!");
                    return "";
                }

                string encryptedString = "";
                int index = 0;
                int keyIndex = 0;
                int dataLength = 0;

                System.Text.Encoding encoding = System.Text.Encoding.Unicode;


                // UTF-16 gives two bytes per character, and each byte becomes two output
                // characters, so "A" encodes to four characters.
                Byte[] byteArray = encoding.GetBytes(Data);
                char c;

                while (index < byteArray.Length)
                {
                    if (Key[0] == 0)
                    {
                        c = (char)byteArray[index++];
                    }
                    else
                    {
                        c = (char)(byteArray[index++] + Key[keyIndex++]);
                        if (keyIndex == Key.Length)
                            keyIndex = 0;
                    }

                    // Reduces the sum modulo 256, so adding a key character cannot push the value
                    // past one byte.
                    while (c > 255)
                    {
                        c = (char)(c - 256);
                    }

                    // Since c is at most 255, p1 is 0, 1 or 2; e.g. 200 gives p1 = 2 and p2 = 20.
                    int p1 = c / 90;
                    int p2 = c % 90;

                    Random r = new Random();
                    byte b = (byte)r.Next(89);
                    // Random upper bits are kept and the low two bits carry p1; for p1 = 2, bit 0
                    // may be set at random, which DecryptStr reads as 3 and maps back to 2.
                    b &= 252;
                    b |= (byte)(p1);

                    if (p1 == 2) b |= (byte)((r.Next() % 2));

                    encryptedString = encryptedString + (char)(b + 33);
                    encryptedString = encryptedString + (char)(p2 + 33);
                    dataLength++;
                }
                return encryptedString;
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error encrypting string: " + ex.Message);
                return "";
            }
        }
        #endregion

        #region Convert to Double
        //***********************************************************************
        // Transforms this strDouble string to a valid Double value.
        // all the decimal separators (.0000 or 0000.000) are treated 
        //***********************************************************************
        static public double SafeConvertToDouble(string strDouble)
        {
            try
            {
                // Only the empty string short-circuits; null fails on Length below and ends in the
                // logged 0 path.
                if (strDouble == "")
                {
                    return 0;
                }

                String strValid = "";
                String strDbValid = "0123456789";
                bool decimalSeparatorUsed = false;

                for (int i = 0; i < strDouble.Length; i++)
                {
                    // A minus sign counts only at index 0; anywhere else it is a non-digit and may
                    // become the decimal point.
                    if (i == 0 && strDouble[i] == '-')
                    {
                        //a leading minus sign - keep it
                        strValid += "-";
                    }
                    else if (!strDbValid.Contains(strDouble[i].ToString()))
                    {
                        //it's possible that we have a decimal separator in the middle of our string
                        if (decimalSeparatorUsed == false) strValid += ".";
                        // Only the first non-digit becomes "."; later ones are dropped, so "1,5"
                        // parses as 1.5 and "1.234,56" as 1.23456.
                        decimalSeparatorUsed = true;
                    }
                    else
                    {
                        //if its a digit - keep it
                        strValid += strDouble[i];
                    }
                }

                // A fixed format with "." as the separator makes the result independent of the
                // machine's culture.
                System.Globalization.CultureInfo cultinf = new System.Globalization.CultureInfo("en-US");
                cultinf.NumberFormat.NumberGroupSeparator = "";
                cultinf.NumberFormat.NumberDecimalDigits = 12;
                cultinf.NumberFormat.NumberDecimalSeparator = ".";
                cultinf.NumberFormat.NegativeSign = "-";

                return Convert.ToDouble(strValid, cultinf);
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error converting string {0} to double: {1}", strDouble, ex.Message);
                return 0;
            }
        }

        //***********************************************************************
        // Converts a guid string to the guid string with lines "-"
        //***********************************************************************
        public void ConvertGuidToLinesFormat(ref string guidValue)
        {
            // Inserting from the highest position down leaves the lower positions unshifted, so a
            // 32-character "N" GUID becomes the 8-4-4-4-12 form; a string shorter than 20
            // characters throws.
            guidValue = guidValue.Insert(20, "-");
            guidValue = guidValue.Insert(16, "-");
            guidValue = guidValue.Insert(12, "-");
            guidValue = guidValue.Insert(8, "-");
        }
        #endregion
    }
}
