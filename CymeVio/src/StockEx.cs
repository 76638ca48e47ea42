using System;
using System.Text;
using CymeVio;                   // Config.
using System.Security.Cryptography;
using System.IO;

namespace CymeVio
{
  /*************************************************************************
   * 
   * @brief Securely storing and retrieving data using simple password.
   *************************************************************************/
  public class StockEx
  {
    /// <summary>
    /// Encrypt a plain string into a base64 cipher text.
    /// </summary>
    public string SetData(
                            string plainText,
                            string passPhrase,
                            string saltValue,
                            string hashAlgorithm,
                            int passwordIterations,
                            string initVector,
                            int keySize)
    {
      // Convert strings into byte arrays.
      // Let us assume that strings only contain ASCII codes.
      // If strings include Unicode characters, use Unicode, UTF7, or UTF8
      // encoding.
      byte[] initVectorBytes;
      initVectorBytes = Encoding.ASCII.GetBytes(initVector);

      byte[] saltValueBytes;
      saltValueBytes = Encoding.ASCII.GetBytes(saltValue);

      byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
      
      // First, we must create a password, from which the key will be
      // derived. This password will be generated from the specified
      // passphrase and salt value. The password will be created using
      // the specified hash algorithm. Password creation can be done in
      // several iterations.
      PasswordDeriveBytes password = new PasswordDeriveBytes(
                                                      passPhrase,
                                                      saltValueBytes,
                                                      hashAlgorithm,
                                                      passwordIterations);

      // Use the password to generate pseudo-random bytes for the encryption
      // key. Specify the size of the key in bytes (instead of bits).
      byte[] keyBytes = password.GetBytes(keySize / 8);

      // Create uninitialized Rijndael encryption object.
      RijndaelManaged symmetricKey = new RijndaelManaged();

      // It is reasonable to set encryption mode to Cipher Block Chaining
      // (CBC). Use default options for other symmetric key parameters.
      symmetricKey.Mode = CipherMode.CBC;

      // Generate encryptor from the existing key bytes and initialization
      // vector. Key size will be defined based on the number of the key
      // bytes.
      ICryptoTransform encryptor = symmetricKey.CreateEncryptor(
                                                      keyBytes,
                                                      initVectorBytes);

      // Define memory stream which will be used to hold encrypted data.
      MemoryStream memoryStream = new MemoryStream();

      // Define cryptographic stream (always use Write mode for encryption).
      CryptoStream cryptoStream = new CryptoStream(memoryStream,
                                    encryptor,
                                    CryptoStreamMode.Write);
      // Start encrypting.
      cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);

      // Finish encrypting.
      cryptoStream.FlushFinalBlock();

      // Convert our encrypted data from a memory stream into a byte array.
      byte[] cipherTextBytes = memoryStream.ToArray();
      
      // Close both streams.
      memoryStream.Close();
      cryptoStream.Close();
      
      // Convert encrypted data into a base64-encoded string.
      string cipherText = Convert.ToBase64String(cipherTextBytes);
      
      // Return encrypted string.
      return cipherText;
    }

    /// <summary>
    /// Decrypt a base64 cipher text into a plain string.
    /// </summary>
    /// <param name="cipherText"></param>
    /// <param name="passPhrase"></param>
    /// <param name="saltValue"></param>
    /// <param name="hashAlgorithm"></param>
    /// <param name="passwordIterations"></param>
    /// <param name="initVector"></param>
    /// <param name="keySize"></param>
    /// <returns></returns>
    public string GetData(
                            string cipherText,
                            string passPhrase,
                            string saltValue,
                            string hashAlgorithm,
                            int passwordIterations,
                            string initVector,
                            int keySize)
    {
      // Ensure that cipherText is not empty //

      if (cipherText.Length == 0) return cipherText;

      // Convert strings defining encryption key characteristics into byte
      // arrays. Let us assume that strings only contain ASCII codes.
      // If strings include Unicode characters, use Unicode, UTF7, or UTF8
      // encoding.
      byte[] initVectorBytes;
      initVectorBytes = Encoding.ASCII.GetBytes(initVector);

      byte[] saltValueBytes;
      saltValueBytes = Encoding.ASCII.GetBytes(saltValue);

      byte[] cipherTextBytes = Convert.FromBase64String(cipherText);
      
      // First, we must create a password, from which the key will be derived.
      // This password will be generated from the specified passphrase and
      // salt value. The password will be created using the specified hash
      // algorithm. Password creation can be done in several iterations.
      PasswordDeriveBytes password = new PasswordDeriveBytes(
                                                      passPhrase,
                                                      saltValueBytes,
                                                      hashAlgorithm,
                                                      passwordIterations);

      // Use the password to generate pseudo-random bytes for the encryption
      // key. Specify the size of the key in bytes (instead of bits).
      byte[] keyBytes = password.GetBytes(keySize / 8);

      // Create uninitialized Rijndael encryption object.
      RijndaelManaged symmetricKey = new RijndaelManaged();

      // It is reasonable to set encryption mode to Cipher Block Chaining
      // (CBC). Use default options for other symmetric key parameters.
      symmetricKey.Mode = CipherMode.CBC;

      // Generate decryptor from the existing key bytes and initialization
      // vector. Key size will be defined based on the number of the key
      // bytes.
      ICryptoTransform decryptor = symmetricKey.CreateDecryptor(
                                                      keyBytes,
                                                      initVectorBytes);

      // Define memory stream which will be used to hold encrypted data.
      MemoryStream memoryStream = new MemoryStream(cipherTextBytes);

      // Define memory stream which will be used to read encrypted data as
      // cryptographic stream (always use Read mode for decryption).
      CryptoStream cryptoStream = new CryptoStream(memoryStream,
                                                   decryptor,
                                                   CryptoStreamMode.Read);

      // Since at this point we don't know what the size of decrypted data
      // will be, allocate the buffer long enough to hold ciphertext;
      // plaintext is never longer than ciphertext.
      byte[] plainTextBytes = new byte[cipherTextBytes.Length];

      // Start decrypting.
      int decryptedByteCount = cryptoStream.Read(plainTextBytes,
                                                 0,
                                                 plainTextBytes.Length);
      // A read may return only part of the data: read on until the stream ends.
      for (int read = decryptedByteCount; read > 0; decryptedByteCount += read)
        read = cryptoStream.Read(plainTextBytes,
                                 decryptedByteCount,
                                 plainTextBytes.Length - decryptedByteCount);

      // Close both streams.
      memoryStream.Close();
      cryptoStream.Close();

      // Convert decrypted data into a string.
      // Let us assume that the original plaintext string was UTF8-encoded.
      string plainText = Encoding.UTF8.GetString(plainTextBytes,
                                                 0,
                                                 decryptedByteCount);

      // Return decrypted string. //
      return plainText;
    }

  } // StockEx
} // CymeVio namespace
