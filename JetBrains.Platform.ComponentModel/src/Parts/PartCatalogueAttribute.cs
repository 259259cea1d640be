/*
 * Holds one catalogued attribute as its attribute type and a set of named property values, looked
 * up by name without regard to case. A property can be read by string name or by a lambda that
 * names a member. That name goes through the same string lookup. Try variants report a missing
 * property, Get variants throw KeyNotFoundException, and OrDefault variants return a fallback. A
 * stored value of the wrong type raises InvalidCastException with the name and both types.
 * PartAttributeProperty is the name and value pair, and both take part in its equality.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using JetBrains.Annotations;
using JetBrains.Reflection;
using JetBrains.Util;

namespace JetBrains.Application.Parts
{
  public class PartCatalogueAttribute
  {
    [NotNull]
    private readonly PartCatalogueType myType;

    /// <summary>
    /// Because of OrdinalIgnoreCase, "Name" and "name" are the same key. The constructor's Add
    /// throws ArgumentException if two properties differ only in case.
    /// </summary>
    [NotNull]
    private readonly Dictionary<string, PartAttributeProperty> myProperties = new Dictionary<string, PartAttributeProperty>(StringComparer.OrdinalIgnoreCase); 

    public PartCatalogueAttribute([NotNull] PartCatalogueType type, [NotNull] IEnumerable<PartAttributeProperty> properties)
    {
      myType = type;
      foreach (var prop in properties)
      {
        myProperties.Add(prop.Name, prop);
      }
    }

    [NotNull]
    public PartCatalogueType Type => myType;

    /// <summary>
    /// Every expression overload turns its lambda into a member name here and then uses the string
    /// lookup. The lambda's source type only names the member and is never compared with the
    /// attribute's type.
    /// </summary>
    private static string GetMemberName<TSource, TValue>([NotNull] Expression<Func<TSource, TValue>> expression)
    {
      return expression.GetInstanceMemberName();
    }

    /// <summary>
    /// Returns default(TValue) both when the property is missing and when its stored value is null,
    /// so callers can't tell the two apart. A value of the wrong type still throws.
    /// </summary>
    [CanBeNull]
    public TValue TryGetProperty<TValue>([NotNull] string name)
    {
      if (name == null) throw new ArgumentNullException(nameof(name));

      TryGetProperty(name, out TValue result);
      return result;
    }

    public bool TryGetProperty<T>(string name, out T value)
    {
      PartAttributeProperty prop;
      if (myProperties.TryGetValue(name, out prop))
      {
        object propValue = prop.Value;
        try
        {
          // This is an unboxing cast, not a conversion: a boxed int read as long throws. A null
          // value read as a value type throws NullReferenceException, which the catch below does
          // not wrap.
          value = (T)propValue;
          return true;
        }
        catch (InvalidCastException e)
        {
          throw new InvalidCastException(
            $"Property value '{name}' of type {propValue.GetType()} cannot be cast to type {typeof(T)}", e);
        }
      }

      value = default(T);
      return false;
    }

    /// <summary>
    /// TConvertedValue is the type the stored value is cast to. TValue only gives the lambda its
    /// type.
    /// </summary>
    public bool TryGetProperty<TSource, TValue, TConvertedValue>([NotNull] Expression<Func<TSource, TValue>> expression, out TConvertedValue value)
    {
      return TryGetProperty(GetMemberName(expression), out value);
    }

    public bool TryGetProperty<TSource, TValue>([NotNull] Expression<Func<TSource, TValue>> expression, out TValue value)
    {
      return TryGetProperty(GetMemberName(expression), out value);
    }

    [CanBeNull]
    public TValue TryGetProperty<TSource, TValue>([NotNull] Expression<Func<TSource, TValue>> expression)
    {
      return TryGetProperty<TValue>(GetMemberName(expression));
    }

    /// <summary>
    /// Throws KeyNotFoundException only when the name is absent. A present value of the wrong type
    /// fails earlier with InvalidCastException.
    /// </summary>
    public T GetProperty<T>(string name)
    {
      T value;
      if (TryGetProperty(name, out value))
      {
        return value;
      }

      throw new KeyNotFoundException($"Property {name} of type {typeof(T)} was not found");
    }

    public TConvertedValue GetProperty<TSource, TValue, TConvertedValue>([NotNull] Expression<Func<TSource, TValue>> expression)
    {
      return GetProperty<TConvertedValue>(GetMemberName(expression));
    }

    public TValue GetProperty<TSource, TValue>([NotNull] Expression<Func<TSource, TValue>> expression)
    {
      return GetProperty<TValue>(GetMemberName(expression));
    }

    /// <summary>
    /// The fallback is used only when the name is absent. A cast failure still throws.
    /// </summary>
    public T GetPropertyOrDefault<T>(string name, T defaultValue)
    {
      T value;
      if (TryGetProperty(name, out value))
      {
        return value;
      }

      return defaultValue;
    }

    public TConvertedValue GetPropertyOrDefault<TSource, TValue, TConvertedValue>([NotNull] Expression<Func<TSource, TValue>> expression, TConvertedValue defaultValue = default(TConvertedValue))
    {
      return GetPropertyOrDefault(GetMemberName(expression), defaultValue);
    }

    public TValue GetPropertyOrDefault<TSource, TValue>([NotNull] Expression<Func<TSource, TValue>> expression, TValue defaultValue = default(TValue))
    {
      return GetPropertyOrDefault(GetMemberName(expression), defaultValue);
    }

    /// <summary>
    /// With T as object the cast cannot fail, so any stored value, null included, is returned as it
    /// is.
    /// </summary>
    public object GetProperty(string name)
    {
      object value;
      if (TryGetProperty(name, out value))
      {
        return value;
      }

      throw new KeyNotFoundException($"Property {name} was not found");
    }

    /// <summary>
    /// Values come in dictionary order, which need not match the order given to the constructor.
    /// </summary>
    public IEnumerable<PartAttributeProperty> GetProperties()
    {
      return myProperties.Values;
    }

    public bool Equals(PartCatalogueAttribute other)
    {
      if (ReferenceEquals(null, other)) return false;
      if (ReferenceEquals(this, other)) return true;
      if (!Equals(other.myType, myType)) return false;
      // Property values are compared through CollectionUtil.CompareSets, using
      // PartAttributeProperty equality on name and value.
      return CollectionUtil.CompareSets(myProperties.Values, other.myProperties.Values);
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      // The exact-type check means a subclass instance never equals a PartCatalogueAttribute.
      if (obj.GetType() != typeof(PartCatalogueAttribute)) return false;
      return Equals((PartCatalogueAttribute) obj);
    }

    public override int GetHashCode()
    {
      // For a single property with hash h, the result is (typeHash*397) ^ h, since the fold starts
      // at 0 and 0*31 ^ h is h.
      return (myType.GetHashCode()*397) ^ myProperties.Values.Aggregate(0, (x, prop) => (x*31) ^ prop.GetHashCode());
    }

    public override string ToString()
    {
      return $"CatAttribute: {myType.FullName}";
    }
  }

  /// <summary>
  /// The name and value of one property on a catalogued attribute. Value may be null.
  /// </summary>
  public class PartAttributeProperty
  {
    public PartAttributeProperty([NotNull] string name, object value)
    {
      Value = value;
      Name = name;
    }

    [NotNull]
    public string Name { get; private set; }

    public object Value { get; private set; }

    public bool Equals(PartAttributeProperty other)
    {
      if (ReferenceEquals(null, other)) return false;
      if (ReferenceEquals(this, other)) return true;
      // The static Equals compares boxed values through their own Equals, so two separately boxed
      // 5s are equal.
      return Equals(other.Name, Name) && Equals(other.Value, Value);
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != typeof(PartAttributeProperty)) return false;
      return Equals((PartAttributeProperty) obj);
    }

    public override int GetHashCode()
    {
      // A null value adds 0 to the hash, which matches Equals treating two nulls as equal.
      return (Name.GetHashCode()*397) ^ (Value?.GetHashCode() ?? 0);
    }
  }
}
