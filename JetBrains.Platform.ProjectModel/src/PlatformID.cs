/*
 * Holds a target platform as an immutable triple of framework identifier, version and profile,
 * compared by value. TryCreate parses the moniker text into it, and ToString and FullName print it
 * back in the same form. WritePlatformId stores identifier, version and profile in that order for
 * ReadPlatformId. Equality and hashing use all three parts, so two instances parsed from the same
 * moniker behave as the same dictionary key.
 */
using System;
using System.IO;
using JetBrains.Annotations;

namespace JetBrains.ProjectModel
{
  /// <summary>
  /// A target platform: framework identifier, version and profile, as in a target framework moniker
  /// like ".NETFramework,Version=v4.0,Profile=Client".
  /// </summary>
  public class PlatformID : IEquatable<PlatformID>
  {
    [NotNull] private readonly FrameworkIdentifier myIdentifier;
    [NotNull] private readonly Version myVersion;
    [NotNull] private readonly ProfileIdentifier myProfile;

    public PlatformID([NotNull] FrameworkIdentifier identifier, [NotNull] Version version, [CanBeNull] ProfileIdentifier profile)
    {
      if (identifier == null) throw new ArgumentNullException("identifier");
      if (version == null) throw new ArgumentNullException("version");
      myIdentifier = identifier;
      myVersion = version;
      // A missing profile becomes ProfileIdentifier.Default, so myProfile is never null for
      // Equals, GetHashCode and ToString; a null profile and the default profile therefore compare
      // equal.
      myProfile = profile ?? ProfileIdentifier.Default;
    }

    [NotNull]
    public FrameworkIdentifier Identifier
    {
      get { return myIdentifier; }
    }

    [NotNull]
    public Version Version
    {
      get { return myVersion; }
    }

    [NotNull]
    public ProfileIdentifier Profile
    {
      get { return myProfile; }
    }

    [NotNull]
    public static PlatformID CreateFromName([NotNull] FrameworkIdentifier identifier, [NotNull] Version version, [CanBeNull] ProfileIdentifier profile = null)
    {
      return new PlatformID(identifier, version, profile);
    }

    [NotNull]
    public static PlatformID CreateFromName([NotNull] string identifier, [NotNull] Version version, [CanBeNull] ProfileIdentifier profile = null)
    {
      return new PlatformID(new FrameworkIdentifier(identifier), version, profile);
    }

    /// <summary>
    /// Parses a moniker "Identifier,Version=v1.2[,Profile=Name]" (the form of TargetFrameworkAttribute
    /// and TargetFrameworkMoniker); null when it has no identifier or no valid version.
    /// </summary>
    [CanBeNull]
    public static PlatformID TryCreate([CanBeNull] string moniker)
    {
      if (string.IsNullOrEmpty(moniker))
        return null;
      // Example: ".NETFramework,Version=v4.0,Profile=Client" splits into three parts; the first,
      // trimmed, is the identifier and the rest are key=value pairs.
      string[] parts = moniker.Split(',');
      string identifier = parts[0].Trim();
      if (identifier.Length == 0)
        return null;
      Version version = null;
      ProfileIdentifier profile = null;
      for (int i = 1; i < parts.Length; i++)
      {
        string part = parts[i].Trim();
        int eq = part.IndexOf('=');
        // Parts without '=' are skipped and keys other than Version and Profile are ignored; a key
        // given twice keeps its last value.
        if (eq < 0)
          continue;
        string key = part.Substring(0, eq).Trim();
        string value = part.Substring(eq + 1).Trim();
        if (key.Equals("Version", StringComparison.OrdinalIgnoreCase))
        {
          // Dropping the leading 'v' turns "v4.0" into "4.0", which Version parses as 4.0.
          if (value.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            value = value.Substring(1);
          // Version needs two to four numeric components: "4" or an empty value throws
          // ArgumentException, "4.x" throws FormatException, and a component above Int32.MaxValue
          // throws OverflowException; each one makes the whole moniker invalid.
          try
          {
            version = new Version(value);
          }
          catch (FormatException)
          {
            return null;
          }
          catch (ArgumentException)
          {
            return null;
          }
          catch (OverflowException)
          {
            return null;
          }
        }
        else if (key.Equals("Profile", StringComparison.OrdinalIgnoreCase))
          profile = new ProfileIdentifier(value);
      }
      // A moniker without a Version part, such as ".NETFramework,Profile=Client", yields null even
      // though it has an identifier.
      if (version == null)
        return null;
      return new PlatformID(new FrameworkIdentifier(identifier), version, profile);
    }

    public void WritePlatformId(BinaryWriter writer)
    {
      myIdentifier.WriteFrameworkIdentifier(writer);
      // The version is stored as its text, which ReadPlatformId parses back with the same Version
      // constructor.
      writer.Write(myVersion.ToString());
      myProfile.WriteProfileIdentifier(writer);
    }

    /// <summary>
    /// Reads what <see cref="WritePlatformId"/> wrote.
    /// </summary>
    [NotNull]
    public static PlatformID ReadPlatformId(BinaryReader reader)
    {
      var identifier = new FrameworkIdentifier(reader.ReadString());
      var version = new Version(reader.ReadString());
      var profile = new ProfileIdentifier(reader.ReadString());
      return new PlatformID(identifier, version, profile);
    }

    public bool Equals(PlatformID other)
    {
      if (ReferenceEquals(null, other)) return false;
      if (ReferenceEquals(this, other)) return true;
      return myIdentifier.Equals(other.myIdentifier) && myVersion.Equals(other.myVersion) && myProfile.Equals(other.myProfile);
    }

    public override bool Equals(object obj)
    {
      return Equals(obj as PlatformID);
    }

    public override int GetHashCode()
    {
      unchecked
      {
        // Each hash is multiplied by 397 before the next is XORed in, so the order of the parts
        // matters; unchecked lets the products wrap instead of throwing.
        return (((myIdentifier.GetHashCode() * 397) ^ myVersion.GetHashCode()) * 397) ^ myProfile.GetHashCode();
      }
    }

    public static bool operator ==(PlatformID left, PlatformID right)
    {
      // The static object.Equals returns true for two nulls and false when only one is null;
      // otherwise it calls the Equals override.
      return Equals(left, right);
    }

    public static bool operator !=(PlatformID left, PlatformID right)
    {
      return !Equals(left, right);
    }

    /// <summary>
    /// The moniker form (as <see cref="ToString"/>).
    /// </summary>
    [NotNull]
    public string FullName
    {
      get { return ToString(); }
    }

    /// <summary>
    /// The moniker form, e.g. ".NETFramework,Version=v4.0" or ".NETFramework,Version=v4.0,Profile=Client".
    /// </summary>
    public override string ToString()
    {
      string text = string.Format("{0},Version=v{1}", myIdentifier, myVersion);
      // The default profile is left out, so a PlatformID parsed from a moniker without a Profile
      // prints back without one.
      return myProfile.IsDefault() ? text : text + ",Profile=" + myProfile;
    }
  }
}
