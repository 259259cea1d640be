/*
 * Converts a CommandID to and from text of the form "(guid:id)". The two public static helpers
 * route through one shared instance via the base class's invariant-string methods, so the culture
 * is always the invariant one. ConvertFrom and ConvertTo send string conversions to the private
 * parsing and formatting methods and pass every other type to the base converter.
 */
using System;
using System.ComponentModel;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.VsIntegration.ActionManagement
{
  public class VsCommandIDConverter : TypeConverter
  {
    [NotNull]
    private static readonly VsCommandIDConverter Instance = new VsCommandIDConverter();

    [NotNull]
    public static System.ComponentModel.Design.CommandID ConvertFromInvariantString([NotNull] string value)
    {
      if (value == null) throw new ArgumentNullException("value");
      return
        (System.ComponentModel.Design.CommandID)
        Instance.ConvertFromInvariantString((ITypeDescriptorContext) null, value);
    }

    [NotNull]
    public static string ConvertToInvariantString([NotNull] System.ComponentModel.Design.CommandID value)
    {
      if (value == null) throw new ArgumentNullException("value");
      return Instance.ConvertToInvariantString((ITypeDescriptorContext) null, value);
    }

    [NotNull]
    private static string CommandID_To_String(
      [NotNull] System.ComponentModel.Design.CommandID commandid,
      [NotNull] System.Globalization.CultureInfo culture)
    {
      if (commandid == null) throw new ArgumentNullException("commandid");
      if (culture == null) throw new ArgumentNullException("culture");

      // The "B" format writes the guid in braces with dashes, and the ID is written in decimal, so
      // the result reads "({…}:42)"; String_To_CommandID accepts this form back.
      return string.Format(culture, "({0:B}:{1})", commandid.Guid, commandid.ID);
    }

    [NotNull]
    private static System.ComponentModel.Design.CommandID String_To_CommandID(
      [NotNull] string text,
      [NotNull] System.Globalization.CultureInfo culture)
    {
      if (text == null) throw new ArgumentNullException("text");
      if (culture == null) throw new ArgumentNullException("culture");

      // Any text not wrapped in parentheses is rejected before parsing.
      if (!(text.StartsWith("(") && text.EndsWith(")")))
        throw new ArgumentOutOfRangeException(
          "text", text, "The string representation of a CommandID must be enclosed in parentheses.");
      

      int colonPos = text.IndexOf(":");
      if (colonPos < 0)
        throw new ArgumentOutOfRangeException(
          "text", text, "The string representation of a CommandID must be colon-separated.");
      

      Guid guid;
      int id;
      try
      {
        // The guid is the text between the opening parenthesis and the first colon.
        guid = new Guid(text.Substring(1, colonPos - 1));
        // The ID is the text between the colon and the closing parenthesis: for "(g:42)", colonPos
        // is 2 and the length is 6, so Substring(3, 2) gives "42". It is read as decimal only, so
        // hex such as "0x2A" fails here.
        id = int.Parse(text.Substring(colonPos + 1, text.Length - colonPos - 2), culture);
      }
      catch (Exception ex)
      {
        // Both guid and number failures are rethrown as one ArgumentOutOfRangeException that
        // carries the inner message.
        throw new ArgumentOutOfRangeException(
          "text", text, string.Format("The string representation of a CommandID could not be parsed. {0}", ex.Message));
      }

      return new System.ComponentModel.Design.CommandID(guid, id);
    }


    public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
    {
      return sourceType == TypeOf.String || base.CanConvertFrom(context, sourceType);
    }

    public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
    {
      return destinationType == TypeOf.String || base.CanConvertTo(context, destinationType);
    }

    public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, [NotNull] object value)
    {
      if (value == null) throw new ArgumentNullException("value");
      if (value is string)
        return String_To_CommandID((string) value, culture);

      return base.ConvertFrom(context, culture, value);
    }

    public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, [NotNull] object value, [NotNull] Type destinationType)
    {
      if (value == null) throw new ArgumentNullException("value");
      if (destinationType == null) throw new ArgumentNullException("destinationType");

      // The value is cast directly, so a value that is not a CommandID throws
      // InvalidCastException.
      if (destinationType == TypeOf.String)
        return CommandID_To_String((System.ComponentModel.Design.CommandID) value, culture);

      return base.ConvertTo(context, culture, value, destinationType);
    }
  }
}
