using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using JetBrains.Annotations;
using JetBrains.Application;

namespace JetBrains.CommandLine.Common.Options
{
  /// <summary>
  /// Options classes are plain classes whose public properties carry OptionAttribute. A switch is given as /key, -key or
  /// --key (or by its short key), its value after ':' or '='. A bool switch alone means true; a string[] option takes
  /// every value it is given; any other type takes the last one.
  /// </summary>
  public static class OptionsUtils
  {
    [NotNull]
    public static T BuildOptions<T>([NotNull] ICommandLine cmdline) where T : new()
    {
      if (cmdline == null)
        throw new ArgumentNullException("cmdline");

      var options = GetOptions(typeof(T)).ToList();
      var byKey = new Dictionary<string, Pair>(StringComparer.OrdinalIgnoreCase);
      foreach (var option in options)
      {
        byKey[option.Attribute.Key] = option;
        if (!string.IsNullOrEmpty(option.Attribute.ShortKey))
          byKey[option.Attribute.ShortKey] = option;
      }

      // Values of each option in command-line order, whichever of its keys gave them.
      var values = new Dictionary<Pair, List<string>>();
      foreach (CommandLineParameter parameter in cmdline.Parameters)
      {
        if (string.IsNullOrEmpty(parameter.Key))
          continue;
        // HostCommandLine takes only the first '-' or '/' as the switch sign, so "--key" comes as "-key".
        var key = parameter.Key.TrimStart('-');
        Pair option;
        if (!byKey.TryGetValue(key, out option))
          throw new OptionException(string.Format("Unknown option '{0}'", parameter.Key), key);
        List<string> list;
        if (!values.TryGetValue(option, out list))
          values[option] = list = new List<string>();
        list.Add(parameter.Value ?? "");
      }

      var result = new T();
      foreach (var entry in values)
        entry.Key.Property.SetValue(result, ConvertValue(entry.Key, entry.Value), null);
      return result;
    }

    private static object ConvertValue(Pair option, List<string> values)
    {
      var type = option.Property.PropertyType;
      var key = option.Attribute.Key;
      if (type == typeof(string[]))
        return values.ToArray();

      var value = values.Last();
      if (type == typeof(bool))
      {
        if (value.Length == 0)
          return true;
        bool parsed;
        if (!bool.TryParse(value, out parsed))
          throw new OptionException(string.Format("Option '{0}' takes true or false, not '{1}'", key, value), key);
        return parsed;
      }

      if (value.Length == 0)
        throw new OptionException(string.Format("Option '{0}' needs a value", key), key);
      if (type == typeof(string))
        return value;
      if (type == typeof(int))
      {
        int number;
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
          throw new OptionException(string.Format("Option '{0}' takes a number, not '{1}'", key, value), key);
        return number;
      }
      throw new InvalidOperationException(string.Format("Options of type {0} are not supported ({1})", type, key));
    }

    /// <summary>
    /// One line per option, in declaration order: its switches, VALUE for options that take one, the description and the
    /// default when the attribute gives one.
    /// </summary>
    public static void WriteOptionsDescription<T>([NotNull] TextWriter writer)
    {
      if (writer == null)
        throw new ArgumentNullException("writer");

      var lines = GetOptions(typeof(T)).Select(option =>
      {
        var value = option.Property.PropertyType == typeof(bool) ? "" : "=VALUE";
        var keys = "/" + option.Attribute.Key + value;
        if (!string.IsNullOrEmpty(option.Attribute.ShortKey))
          keys += ", /" + option.Attribute.ShortKey + value;
        var description = option.Attribute.Description ?? "";
        if (option.Attribute.DefaultValue != null)
          description += string.Format(CultureInfo.InvariantCulture, " (default: {0})", option.Attribute.DefaultValue);
        return new KeyValuePair<string, string>(keys, description);
      }).ToList();

      var width = lines.Count == 0 ? 0 : lines.Max(line => line.Key.Length);
      foreach (var line in lines)
        writer.WriteLine("  {0}  {1}", line.Key.PadRight(width), line.Value);
    }

    /// <summary>
    /// The options as indented XML, through XmlSerializer (its Xml* attributes say what is written and how).
    /// </summary>
    [NotNull]
    public static string Serialize([NotNull] object options)
    {
      if (options == null)
        throw new ArgumentNullException("options");

      var builder = new StringBuilder();
      using (var writer = XmlWriter.Create(builder, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
        new XmlSerializer(options.GetType()).Serialize(writer, options);
      return builder.ToString();
    }

    private static IEnumerable<Pair> GetOptions(Type type)
    {
      // Declaration order, as the help lists them.
      return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .OrderBy(property => property.MetadataToken)
        .Select(property => new Pair(property, (OptionAttribute) Attribute.GetCustomAttribute(property, typeof(OptionAttribute))))
        .Where(pair => pair.Attribute != null);
    }

    private sealed class Pair
    {
      public readonly PropertyInfo Property;
      public readonly OptionAttribute Attribute;

      public Pair(PropertyInfo property, OptionAttribute attribute)
      {
        Property = property;
        Attribute = attribute;
      }
    }
  }
}
