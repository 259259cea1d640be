/*
 * Names a framework profile such as Client or WindowsPhone. It mirrors FrameworkIdentifier but
 * only trims its input and accepts an empty string, which means the default profile. Equality and
 * hashing ignore case, a table supplies display names, and the string can be written to a
 * BinaryWriter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using JetBrains.Annotations;

namespace JetBrains.ProjectModel
{
  [Localizable(false)]
  public class ProfileIdentifier
  {
    public static readonly ProfileIdentifier WindowsPhone = new ProfileIdentifier("WindowsPhone");
    public static readonly ProfileIdentifier WindowsPhone71 = new ProfileIdentifier("WindowsPhone71");
    public static readonly ProfileIdentifier Client = new ProfileIdentifier("Client");
    public static readonly ProfileIdentifier Runtime = new ProfileIdentifier("$ReSharper$Runtime");
    /// <summary>
    /// The empty identifier is what IsDefault tests for. It has no table entry, so its
    /// PresentableName is an empty string.
    /// </summary>
    public static readonly ProfileIdentifier Default = new ProfileIdentifier(String.Empty);
    [NotNull] private readonly string myIdentifier;

    /// <summary>
    /// Must follow the static instances it reads, because static fields initialize in textual
    /// order.
    /// </summary>
    private static readonly Dictionary<string, string> ourPresentableNamesDictionary =
      new Dictionary<string, string>
      {
        {WindowsPhone.ToString(), "Windows Phone"},
        {WindowsPhone71.ToString(), "Windows Phone 7.1"},
        {Client.ToString(), "Client"},
        {Runtime.ToString(), "Runtime"}
      };

    public ProfileIdentifier([NotNull] string identifier)
    {
      if (identifier == null)
        throw new ArgumentNullException("identifier");
      // Only trims the input. Spaces and hyphens are kept, and whitespace-only input becomes the
      // default profile.
      myIdentifier = identifier.Trim();
    }

    public bool Equals(ProfileIdentifier other)
    {
      if (ReferenceEquals(null, other)) return false;
      if (ReferenceEquals(this, other)) return true;
      return other.myIdentifier.Equals(myIdentifier, StringComparison.InvariantCultureIgnoreCase);
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      // Requires the exact type, so derived instances never compare equal.
      if (obj.GetType() != typeof (ProfileIdentifier))
        return false;
      return Equals((ProfileIdentifier) obj);
    }

    public override int GetHashCode()
    {
      return StringComparer.InvariantCultureIgnoreCase.GetHashCode(myIdentifier);
    }

    [NotNull]
    public string PresentableName
    {
      get
      {
        string result;
        ourPresentableNamesDictionary.TryGetValue(myIdentifier, out result);
        return result ?? myIdentifier;
      }
    }

    public static bool operator ==(ProfileIdentifier left, ProfileIdentifier right)
    {
      return Equals(left, right);
    }

    public static bool operator !=(ProfileIdentifier left, ProfileIdentifier right)
    {
      return !Equals(left, right);
    }

    public override string ToString()
    {
      return myIdentifier;
    }

    public bool IsDefault()
    {
      // Ordinal comparison with the empty string. It stays consistent with Equals because an empty
      // string has no case.
      return myIdentifier == string.Empty;
    }

    public void WriteProfileIdentifier(BinaryWriter writer)
    {
      writer.Write(myIdentifier);
    }
  }
}
