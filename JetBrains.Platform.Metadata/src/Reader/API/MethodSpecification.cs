/*
 * Identifies a method together with the class type that owns it, plus optional vararg parameter
 * types. The owner type can carry generic arguments that the method's declaring type lacks.
 * Equality and hashing consider only the method and the owner type, so VarargParameters take no
 * part in them. The Null instance has every property null, and ToString and GetHashCode handle
 * that case.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.Metadata.Reader.API
{
  /// <summary> A method specification with a possibly unresolved generic class. </summary>
  /// <remarks> Immutable. </remarks>
  public class MethodSpecification : IEquatable<MethodSpecification>
  {
    public IMetadataClassType OwnerType { get; private set; }
    public IMetadataMethod Method { get; private set; }

    /// <summary> Include the arguments after the ','. E.g., in void foo(__arglist(object, int &amp;, String []), these types will be included. In void foo(), none. </summary>
    public IMetadataType[] VarargParameters { get; private set; }

    /// <summary>
    /// Used only to build Null, and leaves all properties null.
    /// </summary>
    private MethodSpecification()
    {
    }

    public MethodSpecification([NotNull] IMetadataMethod method, [CanBeNull] IMetadataType[] varargParameters = null)
    {
      if (method == null)
        throw new ArgumentNullException("method");
      Method = method;
      VarargParameters = varargParameters;
      // The owner type is built from the declaring type alone, with no generic arguments passed to
      // the factory.
      OwnerType = MetadataTypeFactory.CreateClassType(method.DeclaringType);
    }

    public MethodSpecification([NotNull] IMetadataMethod method, [NotNull] IMetadataClassType ownerType, [CanBeNull] IMetadataType[] varargParameters)
    {
      if (ownerType == null)
        throw new ArgumentNullException("ownerType");
      if (method == null)
        throw new ArgumentNullException("method");
      // The owner may be a constructed form of a class, but its underlying class must be exactly
      // the method's declaring type.
      if (!ownerType.Type.Equals(method.DeclaringType))
        throw new ArgumentException("Method's declaring type and the owner type's class must be the same");

      OwnerType = ownerType;
      VarargParameters = varargParameters;
      Method = method;
    }

    public static readonly MethodSpecification Null = new MethodSpecification();

    public bool Equals(MethodSpecification other)
    {
      if (other == null)
        return false;
      // Static object.Equals is used so that a null Method, as in Null, compares without throwing.
      return Equals(other.Method, Method) &&
             MetadataTypeComparer.Instance.Equals(other.OwnerType, OwnerType);
    }

    public static bool operator ==(MethodSpecification s1, MethodSpecification s2)
    {
      // Delegates to static object.Equals, which handles null operands before it calls the typed
      // Equals.
      return Equals(s1, s2);
    }

    public static bool operator !=(MethodSpecification s1, MethodSpecification s2)
    {
      return !Equals(s1, s2);
    }

    public override bool Equals(object obj)
    {
      return Equals(obj as MethodSpecification);
    }

    public override int GetHashCode()
    {
      // Hashing on Method alone stays consistent with Equals, because equal specifications share
      // their method; Null hashes to 0.
      return Method == null ? 0 : Method.GetHashCode();
    }

    public override string ToString()
    {
      if (OwnerType == null || Method == null)
        return "<NullMethodSpecification>";

      return  (Method.IsResolved? "" : "Unresolved") + "MethodSpecification(" + OwnerType.FullName + "::" + Method.Name + ")";
    }
  }
}
