/*
 * Encrypts strings to Base64 text and decrypts them back with one symmetric algorithm kept for the
 * object's lifetime. Encrypt and Decrypt both pass the key through GetLegalKey and set the
 * resulting bytes as both Key and IV on that shared algorithm before creating a transform, so each
 * call overwrites what the previous call set. Failures in either direction come back as an empty
 * string instead of an exception.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;

// ReSharper disable InconsistentNaming
namespace JetBrains.Util
{
  public sealed class StringEncryption:IDisposable
  {
    /// <summary>
    /// Owned by this object: Dispose disposes it, including an instance handed to the second
    /// constructor.
    /// </summary>
    private readonly SymmetricAlgorithm myCryptoService;

    public enum StringEncryptionMethod
    {
      DES,
      RC2,
      Rijndael
    }

    public StringEncryption(StringEncryptionMethod method)
    {
      switch (method)
      {
        case StringEncryptionMethod.DES:
          {
            myCryptoService = DES.Create();
            break;
          }
        default:
          // do nothing 
          break;
      }
    }

    public StringEncryption(SymmetricAlgorithm serviceProvider)
    {
      myCryptoService = serviceProvider;
    }

    /// <summary>
    /// Fits the key's character count to the first legal size range, counting eight bits per
    /// character. For DES's 64-bit range, "secret" is padded to "secret  " and "passwords" is cut
    /// to "password"; the result is then encoded as UTF-8.
    /// </summary>
    private byte[] GetLegalKey(string key)
    {
      if (myCryptoService.LegalKeySizes.Length > 0)
      // Adjust the size of the key
      {
        KeySizes keySizes = myCryptoService.LegalKeySizes[0];

        if (key.Length*8 > keySizes.MaxSize)
        {
          while (key.Length*8 > keySizes.MaxSize)
          {
            key = key.Remove(key.Length - 1, 1);
          }
        }
        else
        {
          while (key.Length*8 < keySizes.MinSize)
          {
            key += " ";
          }
        }
      }

      return Encoding.UTF8.GetBytes(key);
    }

    public string Encrypt(string source, string key)
    {
      try
      {
        // Encrypt the string to an array of bytes.
        byte[] toEncryptArray = Encoding.UTF8.GetBytes(source);

        var resultStream = new MemoryStream();

        byte[] legalKey = GetLegalKey(key);
        myCryptoService.Key = legalKey;
        myCryptoService.IV = legalKey;

        ICryptoTransform cryptoTransform = myCryptoService.CreateEncryptor();
        var cryptStream = new CryptoStream(resultStream, cryptoTransform, CryptoStreamMode.Write);

        cryptStream.Write(toEncryptArray, 0, toEncryptArray.Length);
        cryptStream.FlushFinalBlock();

        // GetBuffer returns the stream's whole internal array, which can be longer than the data
        // written; the loop below walks back to the last nonzero byte, and only bytes up to it are
        // encoded.
        byte[] bytes = resultStream.GetBuffer();

        int length = bytes.Length - 1;
        for (; length >= 0; length--)
        {
          if (bytes[length] != 0)
            break;
        }

        string result = Convert.ToBase64String(bytes, 0, length + 1);
        return result;
      }
      catch (Exception)
      {
        return string.Empty;
      }
    }

    /// <summary>
    /// An empty source returns an empty string at once. Exceptions from invalid Base64 or from
    /// decryption fall into the catch, so an empty result does not tell failure apart from empty
    /// plaintext.
    /// </summary>
    public string Decrypt(string source, string key)
    {
      if (source.Length == 0)
        return string.Empty;
      try
      {
        byte[] toDecryptArray = Convert.FromBase64String(source);

        if (toDecryptArray.Length % 8 != 0)
        {
          // http://cryptography.codeplex.com/workitem/8
          // cryptoTransform.TransformFinalBlock(inputBytes, 0, inputBytes.Length) may throw error when inputBytes.Length < 8
          var newStream = new byte[(toDecryptArray.Length/8)*8 + 8];
          // Example: 13 decoded bytes are copied into a 16-byte array whose last three bytes stay
          // zero.
          Array.Copy(toDecryptArray, newStream, toDecryptArray.Length);
          toDecryptArray = newStream;
        }

        var inputStream = new MemoryStream(toDecryptArray, 0, toDecryptArray.Length);

        byte[] legalKey = GetLegalKey(key);
        myCryptoService.Key = legalKey;
        myCryptoService.IV = legalKey;

        ICryptoTransform cryptoTransform = myCryptoService.CreateDecryptor();
        var cryptoStream = new CryptoStream(inputStream, cryptoTransform, CryptoStreamMode.Read);

        var reader = new StreamReader(cryptoStream);

        string result = reader.ReadToEnd();

        return result;
      }
      catch (Exception)
      {
        return string.Empty;
      }
    }

    public void Dispose()
    {
      if (myCryptoService != null)
      {
        myCryptoService.Dispose();
      }
    }
  }
}
