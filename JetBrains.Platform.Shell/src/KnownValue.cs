/*
 * Base for string values that must name an entry in a collection taken from an AllAssembliesXml,
 * with a zero-length value standing for a universal value that subclasses may permit. Subclasses
 * choose the collection and whether universal is allowed. Validation runs from the constructor,
 * when asked, and from string comparison. Equality and hashing use both the value and the
 * AllAssembliesXml, so the same name under two different hosts compares unequal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Build.AllAssemblies;

namespace JetBrains.Application
{
  public abstract class KnownValue : IEquatable<KnownValue>, IEquatable<string>
  {
    [NotNull]
    protected readonly AllAssembliesXml myAllAssembliesXml;

    [NotNull]
    protected readonly string myValue;

    public abstract bool IsUniversalAllowed { get; }

    /// <summary>
    /// Returns the known values collection for the current instance type.
    /// </summary>
    /// <returns>The known values collection for the current instance type.</returns>
    [NotNull]
    protected abstract ICollection<KnownValueXml> GetKnownValuesCollection();

    protected KnownValue([NotNull] string value, [NotNull] AllAssembliesXml allassembliesxml, bool validate)
    {
      if (value == null)
        throw new ArgumentNullException("value");
      if (allassembliesxml == null)
        throw new ArgumentNullException("allassembliesxml");

      // Must be assigned before validation, because subclasses' GetKnownValuesCollection reads
      // this field and AssertValidValue calls it inside this constructor, before any subclass
      // constructor body has run.
      myAllAssembliesXml = allassembliesxml;
      
      if(validate) AssertValidValue(value);

      myValue = value;
    }

    public static string UniversalValue
    {
      get { return String.Empty; }
    }

    [NotNull]
    public AllAssembliesXml AllAssembliesXml
    {
      get { return myAllAssembliesXml; }
    }

    public bool IsUniversal
    {
      get { return Value.Length == 0; }
    }

    [NotNull]
    public string Value
    {
      get { return myValue; }
    }

    public static bool operator ==(KnownValue valueA, KnownValue valueB)
    {
      // object.Equals handles null on either side: two nulls are equal and a single null is
      // unequal, before the virtual Equals is reached.
      return Equals(valueA, valueB);
    }

    public static bool operator !=(KnownValue valueA, KnownValue valueB)
    {
      return !Equals(valueA, valueB);
    }

    public void AssertValidValue([NotNull] string valuename)
    {
      if (valuename == null)
        throw new ArgumentNullException("valuename");

      if (valuename.Length == 0)
      {
        if (!IsUniversalAllowed)
          throw new InvalidOperationException("The universal value is not allowed for this collection.".FormatEx());
      }
      else
      {
        var valuesCollection = GetKnownValuesCollection();

        if (valuesCollection == null)
          throw new InvalidOperationException("The values collection is Null.".FormatEx());

        // Names are matched with string ==, an ordinal, case-sensitive comparison.
        if (!valuesCollection.Any(valuexml => valuexml.Name == valuename))
          throw new InvalidOperationException("Unknown value name.");
      }
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(this, obj))
        return true;

      // An argument that is not a KnownValue, such as a string, becomes null here and compares
      // unequal. Comparing with a string goes through the Equals(string) overload.
      return Equals(obj as KnownValue);
    }

    public override int GetHashCode()
    {
      // Combines the same two parts that Equals compares, so equal instances share a hash.
      return myValue.GetHashCode() + 29 * myAllAssembliesXml.GetHashCode();
    }

    public override string ToString()
    {
      return Value;
    }

    public bool Equals(KnownValue assemblyConfiguration)
    {
      if (assemblyConfiguration == null)
        return false;

      return Equals(myValue, assemblyConfiguration.myValue)
             && Equals(myAllAssembliesXml, assemblyConfiguration.myAllAssembliesXml);
    }

    public bool Equals([NotNull] string other)
    {
      if (other == null) throw new ArgumentNullException("other");

      // Validates first, so comparing with a name missing from the known collection throws
      // InvalidOperationException instead of returning false. A zero-length string throws when
      // universal is not allowed.
      AssertValidValue(other);

      return Equals(Value, other);
    }
  }
}
