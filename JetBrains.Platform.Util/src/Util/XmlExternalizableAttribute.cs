/*
 * Marks a property or field with a default value, an optional setting name and a serializer flag.
 * ParseDefaultValue converts the stored default to the member's type.
 */
using System;
using System.ComponentModel;
using JetBrains.Annotations;
using JetBrains.Extension;

namespace JetBrains.Util
{
  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
  public class XmlExternalizableAttribute : Attribute
  {
    public XmlExternalizableAttribute([CanBeNull] object defaultvalue)
    {
      DefaultValue = defaultvalue;
    }

    [CanBeNull]
    public object DefaultValue { get; set; }

    [CanBeNull]
    public string SettingName { get; set; }

    public bool UseXmlSerializer { get; set; }

    public object ParseDefaultValue([NotNull] Type typeField)
    {
      if (typeField == null)
        throw new ArgumentNullException("typeField");

      // With no default, the member type's own default value is returned.
      if (ReferenceEquals(DefaultValue, null))
        return typeField.GetDefaultValue();
      
      Type type = DefaultValue.GetType();
      if (type == TypeOf.String)
      {
        if (typeField == TypeOf.String)
          return DefaultValue;
        
        // A string default is parsed with the target type's TypeConverter using the invariant
        // culture, so "42" for int gives 42.
        TypeConverter converter = TypeDescriptor.GetConverter(typeField);
        return converter.ConvertFromInvariantString((string)DefaultValue);
      }
      else
      if (type == typeField)
        return DefaultValue;
      else
      {
        try
        {
          // Any other type mismatch goes through Convert.ChangeType. A failure is rethrown as
          // InvalidOperationException that names both types and keeps the original exception.
          return Convert.ChangeType(DefaultValue, typeField);
        } catch (Exception e)
        {
          throw new InvalidOperationException(string.Format("Cannot convert a value of type {0} to type {1}. {2}", type, typeField, e.Message), e);
        }
      }
    }
  }
}
