using System;
using System.Security.Cryptography;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Util.DataStructures;

namespace JetBrains.Util
{
  /// <summary>
  /// Keeps secrets (passwords, licence keys) out of plain sight in settings and the registry, and
  /// hashes text. Encrypt and Decrypt use one fixed key, so a value encrypted in one process or on
  /// one machine decrypts in any other: it hides, it does not protect.
  /// </summary>
  public static class EncryptionUtil
  {
    private static readonly byte[] ourKey = Encoding.ASCII.GetBytes("Platform.Util.EncryptionUtil.Key");
    private static readonly byte[] ourIV = Encoding.ASCII.GetBytes("Platform.Util.IV");

    /// <summary>
    /// The text as Base64 of its UTF-8 bytes encrypted with AES; null stays null.
    /// </summary>
    [ContractAnnotation("null => null; notnull => notnull")]
    public static string Encrypt([CanBeNull] string text)
    {
      if (text == null) return null;
      using (var aes = Aes.Create())
      using (var encryptor = aes.CreateEncryptor(ourKey, ourIV))
      {
        var bytes = Encoding.UTF8.GetBytes(text);
        return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
      }
    }

    /// <summary>
    /// The text <see cref="Encrypt"/> was given; null stays null.
    /// </summary>
    /// <exception cref="FormatException">The string is not Base64.</exception>
    /// <exception cref="CryptographicException">The string was not made by <see cref="Encrypt"/>.</exception>
    [ContractAnnotation("null => null; notnull => notnull")]
    public static string Decrypt([CanBeNull] string encrypted)
    {
      if (encrypted == null) return null;
      using (var aes = Aes.Create())
      using (var decryptor = aes.CreateDecryptor(ourKey, ourIV))
      {
        var bytes = Convert.FromBase64String(encrypted);
        return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bytes, 0, bytes.Length));
      }
    }

    /// <summary>
    /// The stored (encrypted) form of a secret.
    /// </summary>
    public static string SetEncryptedString([CanBeNull] string text)
    {
      return Encrypt(text);
    }

    /// <summary>
    /// The secret from its stored form; a stored value that does not decrypt reads as empty.
    /// </summary>
    public static string GetEncryptedString([CanBeNull] string stored)
    {
      try
      {
        return Decrypt(stored);
      }
      catch (Exception e)
      {
        if (!(e is FormatException) && !(e is CryptographicException)) throw;
        Logger.LogExceptionSilently(e);
        return "";
      }
    }

    public static void SetEncryptedString([NotNull] ISettingsTable settings, [NotNull] string settingName, [CanBeNull] string text)
    {
      if (settings == null) throw new ArgumentNullException("settings");
      settings.SetString(settingName, Encrypt(text));
    }

    public static string GetEncryptedString([NotNull] ISettingsTable settings, [NotNull] string settingName)
    {
      return GetEncryptedString(settings, settingName, null);
    }

    /// <summary>
    /// The decrypted setting, or <paramref name="defaultVal"/> when it is not set.
    /// </summary>
    public static string GetEncryptedString([NotNull] ISettingsTable settings, [NotNull] string settingName, [CanBeNull] string defaultVal)
    {
      if (settings == null) throw new ArgumentNullException("settings");
      var stored = settings.GetString(settingName, null);
      return stored == null ? defaultVal : GetEncryptedString(stored);
    }

    /// <summary>
    /// The SHA-1 hash of the text's UTF-8 bytes as 40 lower-case hex digits.
    /// </summary>
    [NotNull]
    public static string SHA1([NotNull] string text)
    {
      if (text == null) throw new ArgumentNullException("text");
      using (var sha = System.Security.Cryptography.SHA1.Create())
      {
        var builder = new StringBuilder(40);
        foreach (var b in sha.ComputeHash(Encoding.UTF8.GetBytes(text)))
          builder.Append(b.ToString("x2"));
        return builder.ToString();
      }
    }
  }
}
