using System;
using System.IO;
using System.Text;
using System.Xml;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  /// <summary>
  /// Writing XML: the platform's writer settings and helpers that keep elements balanced.
  /// </summary>
  public static class XmlWriterEx
  {
    /// <summary>
    /// New settings each time, so callers may change their copy: indented UTF-8 that leaves the
    /// output stream open.
    /// </summary>
    [NotNull]
    public static XmlWriterSettings WriterSettings
    {
      get { return new XmlWriterSettings {Indent = true, Encoding = new UTF8Encoding(false), CloseOutput = false}; }
    }

    [NotNull]
    public static XmlWriter CreateWriter([NotNull] Stream stream)
    {
      if (stream == null) throw new ArgumentNullException("stream");
      return XmlWriter.Create(stream, WriterSettings);
    }

    /// <summary>
    /// Writes a start tag, runs the action for the content, and writes the end tag even when the action throws.
    /// </summary>
    public static void InElement([NotNull] this XmlWriter writer, [NotNull] string name, [NotNull, InstantHandle] Action content)
    {
      if (writer == null) throw new ArgumentNullException("writer");
      if (content == null) throw new ArgumentNullException("content");
      writer.WriteStartElement(name);
      try
      {
        content();
      }
      finally
      {
        writer.WriteEndElement();
      }
    }

    /// <summary>
    /// Writes an attribute with the value in invariant form; returns the writer for chaining.
    /// </summary>
    [NotNull]
    public static XmlWriter Attr([NotNull] this XmlWriter writer, [NotNull] string name, [CanBeNull] object value)
    {
      if (writer == null) throw new ArgumentNullException("writer");
      writer.WriteAttributeString(name, value == null ? "" : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
      return writer;
    }

    /// <summary>
    /// Writes an element with the value, in invariant form, as its text; returns the writer for chaining.
    /// </summary>
    [NotNull]
    public static XmlWriter Element([NotNull] this XmlWriter writer, [NotNull] string name, [CanBeNull] object value)
    {
      if (writer == null) throw new ArgumentNullException("writer");
      writer.WriteElementString(name, value == null ? "" : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
      return writer;
    }

    /// <summary>
    /// Writes XML to the stream with the platform's settings; the stream stays open.
    /// </summary>
    public static void WriteXml([NotNull] this Stream stream, [NotNull] Action<XmlWriter> FWrite)
    {
      WriteXml(stream, WriterSettings, FWrite);
    }

    public static void WriteXml([NotNull] this Stream stream, [NotNull] XmlWriterSettings settings, [NotNull] Action<XmlWriter> FWrite)
    {
      if (stream == null) throw new ArgumentNullException("stream");
      if (settings == null) throw new ArgumentNullException("settings");
      if (FWrite == null) throw new ArgumentNullException("FWrite");
      using (var writer = XmlWriter.Create(stream, settings))
        FWrite(writer);
    }
  }
}
