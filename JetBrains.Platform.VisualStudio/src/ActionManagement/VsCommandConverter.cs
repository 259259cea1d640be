/*
 * Converts a VsCommand to and from text as one XML element holding an "id" attribute and a
 * "shortcut" attribute. The command id goes through VsCommandIDConverter's invariant string forms,
 * and the shortcut goes through whatever TypeConverter is registered for VsShortcut.
 */
using System.ComponentModel;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.Reflection;

namespace JetBrains.VsIntegration.ActionManagement
{
  [UsedImplicitly]
  public class VsCommandConverter : TypeConverterBase<VsCommand>
  {
    /// <summary>
    /// Hands the two static conversion methods below to the base converter.
    /// </summary>
    public VsCommandConverter()
      : base(CommandToString, StringToCommand)
    {
    }

    /// <summary>
    /// Returns null when either attribute is missing or empty, or the shortcut cannot be converted.
    /// </summary>
    private static VsCommand StringToCommand(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, string text)
    {
      return TypeConverterUtil.FromStringThruXml(text, delegate(System.Xml.XmlElement element)
      {
        string commandIdString = element.ReadAttribute("id");
        if (string.IsNullOrEmpty(commandIdString))
          return null;

        string shortcutString = element.ReadAttribute("shortcut");
        if (string.IsNullOrEmpty(shortcutString))
          return null;

        TypeConverter shortcutConverter = TypeDescriptor.GetConverter(typeof(VsShortcut));
        // The null check below covers a registered converter that yields null instead of a
        // shortcut.
        VsShortcut shortcut = (VsShortcut)shortcutConverter.ConvertFrom(shortcutString);
        if (shortcut == null)
          return null;

        // The id is parsed only after a usable shortcut was found, so input without one never
        // reaches the id parser.
        return new VsCommand(VsCommandIDConverter.ConvertFromInvariantString(commandIdString), shortcut);
      });
    }

    /// <summary>
    /// Writes a "data" element with "id" and "shortcut" attributes; this is the format
    /// StringToCommand reads back.
    /// </summary>
    private static string CommandToString(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, VsCommand vsCommand)
    {
      return TypeConverterUtil.ToStringThruXml(delegate(System.Xml.XmlElement element)
      {        
        element.CreateAttributeWithNonEmptyValue("id", VsCommandIDConverter.ConvertToInvariantString(vsCommand.CommandID));
        // This is the same VsShortcut converter lookup used when reading, so both directions share
        // one converter.
        TypeConverter shortcutConverter = TypeDescriptor.GetConverter(typeof(VsShortcut));
        element.CreateAttributeWithNonEmptyValue("shortcut", shortcutConverter.ConvertToInvariantString(vsCommand.Shortcut));
      }, "data");
    }
  }
}
