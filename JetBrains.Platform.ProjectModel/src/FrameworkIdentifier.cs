/*
 * Names a target framework family by a normalized string. Construction trims the input and strips
 * spaces and hyphens. Equality and hashing ignore case, and a fixed table gives display names.
 * Well-known identifiers are static instances, and the normalized string is what gets written to a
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
  public class FrameworkIdentifier : IEquatable<FrameworkIdentifier>
  {
    public const string NET_FRAMEWORK_ID = ".NETFrameWork";
    public const string NET_CORE = ".NETCore";
    public const string NET_PORTABLE_ID = ".NETPortable";
    public static readonly FrameworkIdentifier NetFramework = new FrameworkIdentifier(NET_FRAMEWORK_ID);
    public static readonly FrameworkIdentifier NetMicroFramework = new FrameworkIdentifier(".NETMicroFramework");
    public static readonly FrameworkIdentifier Silverlight = new FrameworkIdentifier("Silverlight");
    public static readonly FrameworkIdentifier PocketPC = new FrameworkIdentifier("PocketPC");
    public static readonly FrameworkIdentifier Smartphone = new FrameworkIdentifier("Smartphone");
    public static readonly FrameworkIdentifier WindowsPhone = new FrameworkIdentifier("WindowsPhone");
    public static readonly FrameworkIdentifier WindowsCE = new FrameworkIdentifier("WindowsCE");
    public static readonly FrameworkIdentifier NetCore = new FrameworkIdentifier(NET_CORE);
    public static readonly FrameworkIdentifier Portable = new FrameworkIdentifier(NET_PORTABLE_ID);
    [NotNull] private readonly string myIdentifier;

    /// <summary>
    /// Static fields initialize in textual order, so the instances above must be declared before
    /// this table that calls their ToString. Lookups use the default case-sensitive comparer,
    /// unlike Equals: ".NETFramework" equals NetFramework, but it gets no display name, because the
    /// key is ".NETFrameWork".
    /// </summary>
    private static readonly Dictionary<string, string> ourPresentableNamesDictionary =
      new Dictionary<string, string>
      {
        {NetFramework.ToString(), ".Net Framework"},
        {NetMicroFramework.ToString(), ".Net Micro Framework"},
        {Silverlight.ToString(), "Silverlight"},
        {PocketPC.ToString(), "Pocket PC"},
        {Smartphone.ToString(), "Smartphone"},
        {WindowsPhone.ToString(), "Windows Phone"},
        {WindowsCE.ToString(), "Windows CE"},
        {NetCore.ToString(), ".Net Core"},
        {Portable.ToString(), ".Net Core"}
      };

    /// <summary>
    /// Lazily yields the nine static instances, always in this order.
    /// </summary>
    public static IEnumerable<FrameworkIdentifier> GetWellKnownIdentifiers()
    {
      yield return NetFramework;
      yield return NetMicroFramework;
      yield return Silverlight;
      yield return PocketPC;
      yield return Smartphone;
      yield return WindowsPhone;
      yield return WindowsCE;
      yield return NetCore;
      yield return Portable;
    }

    public FrameworkIdentifier([NotNull] string identifier)
    {
      if (identifier == null)
        throw new ArgumentNullException("identifier");
      // Example: " .NET-Core " becomes ".NETCore". Input that normalizes to nothing, such as " -
      // ", throws below.
      myIdentifier = identifier.Trim().Replace(" ", "").Replace("-", "");
      if (myIdentifier == string.Empty)
        throw new ArgumentException("Invalid frameworkIdentifier", "identifier");
    }

    [NotNull]
    public string PresentableName
    {
      get
      {
        string result;
        ourPresentableNamesDictionary.TryGetValue(myIdentifier, out result);
        // Identifiers not in the table display as their normalized string.
        return result ?? myIdentifier;
      }
    }

    public bool Equals(FrameworkIdentifier other)
    {
      if (ReferenceEquals(null, other)) return false;
      if (ReferenceEquals(this, other)) return true;
      // Invariant, case-insensitive comparison. GetHashCode uses the same comparer, so equal
      // identifiers always hash alike as dictionary keys.
      return other.myIdentifier.Equals(myIdentifier, StringComparison.InvariantCultureIgnoreCase);
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      // Requires the exact type, so an instance of a derived class never equals a
      // FrameworkIdentifier.
      if (obj.GetType() != typeof (FrameworkIdentifier))
        return false;
      return Equals((FrameworkIdentifier) obj);
    }

    public override int GetHashCode()
    {
      return StringComparer.InvariantCultureIgnoreCase.GetHashCode(myIdentifier);
    }

    public override string ToString()
    {
      return myIdentifier;
    }

    public static bool operator ==(FrameworkIdentifier left, FrameworkIdentifier right)
    {
      // The static object.Equals treats two nulls as equal and one null as unequal before calling
      // the virtual Equals.
      return Equals(left, right);
    }

    public static bool operator !=(FrameworkIdentifier left, FrameworkIdentifier right)
    {
      return !Equals(left, right);
    }

    /// <summary>
    /// Writes the normalized string with BinaryWriter's length prefix.
    /// </summary>
    public void WriteFrameworkIdentifier(BinaryWriter writer)
    {
      writer.Write(myIdentifier);
    }
  }
}
