/*
 * Holds an assembly identity (name, version, culture, public key or token, flags and processor
 * architecture) and renders it as a display name such as "Name, Version=..., Culture=...,
 * PublicKeyToken=...". The string constructor fills the fields from that same form through a
 * regular expression. Every setter that changes part of the display name calls Reset to drop the
 * cached FullName, which is rebuilt lazily on the next read. Equality and hashing both go through
 * FullName, compared ordinally and ignoring case. Setting a public key also derives the token from
 * it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Metadata.Utils
{
  public sealed class AssemblyNameInfo
  {
    /// <summary>
    /// Byte length of a token; ComputePublicKeyTokenOnKey cuts its hash to this size, and
    /// AssemblyNameReader treats a longer key blob as a full key.
    /// </summary>
    public const int PUBLIC_TOKEN_LENGTH = 8; //raw data bytes
    public const int NEUTRAL_KEY_LENGTH = 16; //raw data bytes

    /// <summary>
    /// Only the name group is required; Version, Culture, PublicKeyToken and PublicKey are optional
    /// but must appear in that order. IgnorePatternWhitespace makes the line breaks and indentation
    /// inside the verbatim parts insignificant, so spaces around commas and equals signs are
    /// matched only by the explicit \s groups. Text after the last recognized part, such as ",
    /// Retargetable=Yes", is not matched and is ignored.
    /// </summary>
    private static readonly Regex ASSEMBLY_NAME_REGEX = new Regex(
      "(?<name>[\\s\\w\\d-.!]+)" +
        @"((\s)*,(\s)*
            Version(\s)*=(\s)*
            (?<version>[\d.]+))?" +
        @"((\s)*,(\s)*
            Culture(\s)*=(\s)*
            (?<culture>[\w\-]+))?" +
        @"((\s)*,(\s)*
            PublicKeyToken(\s)*=(\s)*
            (?<token>[a-fA-F0-9]+|null))?" +
        @"((\s)*,(\s)*
            PublicKey(\s)*=(\s)*
            (?<key>[a-fA-F0-9]+|null))?" +
        @"(\s)*", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);

    /// <summary>
    /// A key equal to this array byte for byte gets a copy of NEUTRAL_PUBLIC_KEY_TOKEN as its token
    /// instead of a hash; see ComputePublicKeyTokenOnKey.
    /// </summary>
    private static readonly byte[] NEUTRAL_PUBLIC_KEY = new byte[]
        {0, 0, 0, 0, 0, 0, 0, 0, 4, 0, 0, 0, 0, 0, 0, 0};

    private static readonly byte[] NEUTRAL_PUBLIC_KEY_TOKEN = new byte[]
        {0xb7, 0x7a, 0x5c, 0x56, 0x19, 0x34, 0xe0, 0x89};

    /// <summary>
    /// Volatile so that a name built on one thread is visible to others; null means the name has
    /// not been built yet or was invalidated by Reset.
    /// </summary>
    private volatile string myCachedFullName;

    private string myCultureInfo;
    private AssemblyNameInfoFlags myFlags;
    private string myName;
    private byte[] myPublicKey;
    private byte[] myPublicKeyToken;
    private Version myVersion;

    [NotNull]
    public static readonly AssemblyNameInfo Empty = new AssemblyNameInfo();

    public const int SHA1_ALG_ID = 0x00008004;

    /// <summary>
    /// Leaves the name empty and every other part null, so the FullName of a fresh instance such as
    /// Empty is the empty string.
    /// </summary>
    public AssemblyNameInfo()
    {
      myName = string.Empty;
      myVersion = null;
      myCultureInfo = null;
      myPublicKey = null;
      myPublicKeyToken = null;
      myFlags = AssemblyNameInfoFlags.None;
      CodeBase = null;
      Reset();
    }

    /// <summary>
    /// Throws ArgumentException when the pattern does not match or the version text cannot be
    /// parsed; TryParse turns that into null.
    /// </summary>
    public AssemblyNameInfo(string fullName)
      : this()
    {
      Parse(fullName);
    }

    public string FullName
    {
      get
      {
        // Reads the volatile field once into a local, so a Reset on another thread between the
        // null check and the return cannot make the getter return null.
        var name = myCachedFullName;
        if (name == null)
          name = myCachedFullName = BuildFullName();
        return name;
      }
    }

    public string Name
    {
      get { return myName; }
      set
      {
        myName = value;
        Reset();
      }
    }

    public Version Version
    {
      get { return myVersion; }
      set
      {
        myVersion = value;
        Reset();
      }
    }

    public string CultureInfo
    {
      get { return myCultureInfo; }
      set
      {
        // An empty culture is stored as "neutral", while null stays null and leaves Culture out of
        // FullName.
        myCultureInfo = value == "" ? "neutral" : value;
        Reset();
      }
    }

    public AssemblyNameInfoFlags Flags
    {
      // The architecture bits share this field but are hidden here; they are read and written only
      // through ProcessorArchitecture.
      get { return myFlags & ~AssemblyNameInfoFlags.ProcessorArchitectureMask; }
      set
      {
        // Keeps the current bits within 0xF0 and replaces all other bits with value, after
        // dropping any architecture bits that value carries.
        myFlags &= (AssemblyNameInfoFlags) 0xF0;
        myFlags |= value & ~AssemblyNameInfoFlags.ProcessorArchitectureMask;
        Reset();
      }
    }

    public string CodeBase { get; set; }

    public ProcessorArchitecture ProcessorArchitecture
    {
      get
      {
        // The architecture sits in bits 4–6: flags 0x20 give 2, X86, while anything above IA64,
        // such as 4 from 0x40, reads as None.
        var result = ((int) myFlags & 0x70) >> 4;
        if (result > (int) ProcessorArchitecture.IA64)
          result = (int) ProcessorArchitecture.None;
        return (ProcessorArchitecture) result;
      }
      set
      {
        // Only the low three bits are used, and values above IA64 (Amd64 = 4, Arm = 5) are
        // ignored, leaving the old bits in place. No Reset is needed because BuildFullName does
        // not print the architecture.
        var intIndex = ((int) value) & 7;
        if (intIndex <= (int) ProcessorArchitecture.IA64)
        {
          myFlags &= ~AssemblyNameInfoFlags.ProcessorArchitectureMask;
          myFlags |= (AssemblyNameInfoFlags) (intIndex << 4);
        }
      }
    }

    /// <summary>
    /// Every change to a part that BuildFullName reads must call this; otherwise FullName, Equals
    /// and GetHashCode keep using the stale string.
    /// </summary>
    private void Reset()
    {
      myCachedFullName = null;
    }

    /// <summary>
    /// Returns null when parsing throws ArgumentException or yields an empty name. A null input
    /// also ends as null, because Regex.Match throws ArgumentNullException, which derives from
    /// ArgumentException.
    /// </summary>
    [CanBeNull]
    public static AssemblyNameInfo TryParse(string s)
    {
      try
      {
        var result = new AssemblyNameInfo(s);
        if (!string.IsNullOrEmpty(result.Name))
          return result;
      }
      catch (ArgumentException)
      {
      }
      return null;
    }

    /// <summary>
    /// The name, version and culture fields are overwritten only when their group is present, but
    /// the token and key are set to null when absent. Any exception from the Version constructor,
    /// for example on "1.2.3.4.5", is rethrown as ArgumentException.
    /// </summary>
    private void Parse(string assemblyFullName)
    {
      var match = ASSEMBLY_NAME_REGEX.Match(assemblyFullName);
      if (!match.Success)
        throw new ArgumentException("cannot parse assembly name: " + assemblyFullName);

      var group = match.Groups["name"];
      // The name class includes whitespace, so "Foo , Version=1.0" captures "Foo "; Trim removes
      // the trailing space.
      if (group.Success)
        myName = group.Value.Trim();

      group = match.Groups["version"];
      if (group.Success)
      {
        try
        {
          myVersion = new Version(group.Value);
        }
        catch
        {
          throw new ArgumentException("cannot parse assembly name: " + assemblyFullName);
        }
      }

      group = match.Groups["culture"];
      if (group.Success)
        myCultureInfo = group.Value;

      group = match.Groups["token"];
      myPublicKeyToken = group.Success ? AssemblyNameExtensions.GetPublicKeyToken(group.Value) : null;

      group = match.Groups["key"];
      myPublicKey = group.Success ? AssemblyNameExtensions.GetPublicKey(group.Value) : null;
    }

    private string BuildFullName()
    {
      var name = new StringBuilder(128);
      name.Append(myName);
      if (myVersion != null)
      {
        name.Append(", Version=");
        name.Append(myVersion);
      }
      if (myCultureInfo != null)
      {
        name.Append(", Culture=");
        name.Append(myCultureInfo);
      }
      if (myPublicKeyToken != null)
      {
        name.Append(", PublicKeyToken=");
        if (myPublicKeyToken.Length > 0)
          AssemblyNameExtensions.GetPublicKeyTokenString(myPublicKeyToken, name);
        else
          name.Append("null");
      }
      if ((Flags & AssemblyNameInfoFlags.Retargetable) != 0)
        name.Append(", Retargetable=Yes");
      return name.ToString();
    }


    /// <summary>
    /// Returns the stored array itself, not a copy.
    /// </summary>
    public byte[] GetPublicKeyToken()
    {
      return myPublicKeyToken;
    }

    public void SetPublicKeyToken(byte[] value)
    {
      myPublicKeyToken = value;
      Reset();
    }


    public byte[] GetPublicKey()
    {
      return myPublicKey;
    }

    /// <summary>
    /// For a non-null key this also sets the PublicKey flag. The token is then replaced through
    /// SetPublicKeyToken, which also resets the cached name.
    /// </summary>
    public void SetPublicKey(byte[] value, uint hashAlgId)
    {
      myPublicKey = value;
      if (value == null)
        myFlags ^= AssemblyNameInfoFlags.PublicKey;
      else
        myFlags |= AssemblyNameInfoFlags.PublicKey;

      SetPublicKeyToken(ComputePublicKeyTokenOnKey(value, hashAlgId));
    }

    /// <summary>
    /// Under SHA1_ALG_ID the token is the last eight bytes of the key's SHA-1 hash in reverse
    /// order: with a 20-byte hash, index 0 writes hash[12] to result[7] and index 7 writes hash[19]
    /// to result[0]. Any other algorithm id returns the shared empty array, which FullName prints
    /// as PublicKeyToken=null.
    /// </summary>
    private static byte[] ComputePublicKeyTokenOnKey(byte[] key, uint algId)
    {
      var result = EmptyArray<byte>.Instance;
      switch (algId)
      {
        case (uint) SHA1_ALG_ID:
          if (ArrayUtil.Equals(key, NEUTRAL_PUBLIC_KEY))
          {
            result = new byte[NEUTRAL_PUBLIC_KEY_TOKEN.Length];
            // A copy is returned so that callers changing the token cannot alter the shared static
            // array.
            NEUTRAL_PUBLIC_KEY_TOKEN.CopyTo(result, 0);
            return result;
          }

          result = new byte[PUBLIC_TOKEN_LENGTH];

          var hashBytes = SHA1.Create().ComputeHash(key);
          for (var index = 0; index < PUBLIC_TOKEN_LENGTH; index++)
            result[PUBLIC_TOKEN_LENGTH - (index + 1)] = hashBytes[index + (hashBytes.Length - PUBLIC_TOKEN_LENGTH)];
          break;

        case 0:
        case 0x00008003U:
          break;
      }
      return result;
    }

    public override string ToString()
    {
      return FullName;
    }

    /// <summary>
    /// Names that differ only in letter case, for example in the assembly name, are equal;
    /// GetHashCode uses the same comparer so it stays consistent with this.
    /// </summary>
    public override bool Equals(object obj)
    {
      var assemblyName = obj as AssemblyNameInfo;
      if (assemblyName == null)
        return false;

      return string.Equals(FullName, assemblyName.FullName, StringComparison.OrdinalIgnoreCase);
    }

    public override int GetHashCode()
    {
      return StringComparer.OrdinalIgnoreCase.GetHashCode(FullName);
    }

    /// <summary>
    /// Equals here resolves to the static object.Equals, which is true for two nulls, false when
    /// only one side is null, and otherwise calls the override above.
    /// </summary>
    public static bool operator ==(AssemblyNameInfo left, AssemblyNameInfo right)
    {
      return Equals(left, right);
    }

    public static bool operator !=(AssemblyNameInfo left, AssemblyNameInfo right)
    {
      return !Equals(left, right);
    }
    
    public void WriteAssemblyNameInfo(BinaryWriter writer)
    {
    }
  }

}
