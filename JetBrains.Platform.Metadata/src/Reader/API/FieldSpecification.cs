namespace JetBrains.Metadata.Reader.API
{
  using System;
  using Annotations;

  /// <summary>
  /// Represents a field specification, that is a field definition included with a type in which this field
  /// is defined.
  /// Because type definitions of generic types may contain uninstantiated type variables, field definition also
  /// may contain those type variables. To represent such field definitions as instantiations of generic types,
  /// a IMetadataField instance is used to represent a field definition.
  /// </summary>
  public class FieldSpecification : IEquatable<FieldSpecification>
  {
    readonly IMetadataClassType myOwnerType;
    readonly IMetadataField myField;

    /// <summary>Gets container type of the field.</summary>
    /// <value>Instantiation of a generic type whose definition contains the field definition.</value>
    public IMetadataClassType OwnerType { get { return myOwnerType; } }

    /// <summary>
    /// Gets the <see cref="IMetadataField"/> value corresponding to this instance.
    /// The value may contain uninstantiated generic type variables.
    /// </summary>
    /// <value>
    /// The field declaration.
    /// </value>
    public IMetadataField Field { get { return myField; } }

    /// <summary>
    /// Used only to build Null, whose owner type and field are both null.
    /// </summary>
    FieldSpecification()
    {
    }

    /// <summary>Constructs a field specification with the given field definition belonging to the generic type itself, 
    /// that is uninstantiated generic type is being constructed.</summary>
    /// <param name="field">Field definition.</param>
    public FieldSpecification([NotNull] IMetadataField field)
    {
      if (field == null)
        throw new ArgumentNullException("field");

      myField = field;
      // With no type arguments, the owner is the declaring type itself, so any type variables in
      // the field stay open.
      myOwnerType = MetadataTypeFactory.CreateClassType(field.DeclaringType, null, null);
    }


    /// <summary>Constructs a field specification with the given specific instantiated
    /// generic container type and field definition.</summary>
    /// <param name="field">Field definition.</param>
    /// <param name="ownerType">Specific instantiated generic type.</param>
    public FieldSpecification(
      [NotNull] IMetadataField field, [NotNull] IMetadataClassType ownerType)
    {
      if (ownerType == null) throw new ArgumentNullException("ownerType");
      if (field == null) throw new ArgumentNullException("field");

      // The owner must be an instantiation of the very type that declares the field.
      if (!Equals(ownerType.Type, field.DeclaringType))
        throw new ArgumentException("Field's declaring type and the owner type's class must be the same");

      myOwnerType = ownerType;
      myField = field;
    }


    /// <summary>Returns whether this field specification is equal to another one.</summary>
    /// <param name="other">Another field specification.</param>
    /// <returns>True if both field specifications are equal, false otherwise.</returns>
    public bool Equals(FieldSpecification other)
    {
      // Two specifications are equal when they name the same field and structurally equal owner
      // types, so different instantiations of one generic type differ.
      if (other == null) return false;

      return
        Equals(other.myField, myField) &&
          MetadataTypeComparer.Instance.Equals(other.myOwnerType, myOwnerType);
    }

    /// <summary>
    /// Determines whether the specified <see cref="System.Object"/>, is equal to this instance.
    /// </summary>
    /// <param name="obj">The <see cref="System.Object"/> to compare with this instance.</param>
    /// <returns>
    ///   <c>true</c> if the specified <see cref="System.Object"/> is equal to this instance; otherwise, <c>false</c>.
    /// </returns>
    public override bool Equals(object obj)
    {
      return Equals(obj as FieldSpecification);
    }

    /// <summary>
    /// Returns a hash code for this instance.
    /// </summary>
    /// <returns>
    /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
    /// </returns>
    public override int GetHashCode()
    {
      // Only the field is hashed, which agrees with Equals since equal specifications share a
      // field; instantiations of one field share a bucket.
      return myField == null ? 0 : myField.GetHashCode();
    }

    /// <summary>
    /// Returns a <see cref="System.String"/> that represents this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="System.String"/> that represents this instance.
    /// </returns>
    public override string ToString()
    {
      // Covers the Null instance, whose members were never set.
      if (myOwnerType == null || myField == null)
        return "<NullFieldSpecification>";

      return string.Format("FieldSpecification({0}::{1})", myOwnerType.FullName, myField.Name);
    }

    /// <summary>
    /// Null field specification instance
    /// </summary>
    public static readonly FieldSpecification Null = new FieldSpecification();
  }
}
