/*
 * GenerateReport streams a DupFinderResult to the caller's writer in one pass, opening and closing
 * each element in nesting order; every number goes through Number, so the output does not vary
 * with the current culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;
using JetBrains.Annotations;

namespace JetBrains.CommandLine.DupFinder.Library.Reports
{
  /// <summary>
  /// Writes a search's result as XML:
  /// DuplicatesReport (ToolsVersion) with Statistics (CodebaseCost, TotalDuplicatesCost, TotalFragmentsCost), the Files
  /// searched (File Path) and the Duplicates: each Duplicate (Cost) with its Fragments (File, StartLine, EndLine,
  /// StartOffset, EndOffset; lines 1-based and included, offsets [start, end)), each with its Text when
  /// IncludeFragmentText is set.
  /// </summary>
  public class XmlDuplicatesReport
  {
    public bool IncludeFragmentText { get; set; }

    public void GenerateReport([NotNull] DupFinderResult result, [NotNull] TextWriter output, [NotNull] Version toolsVersion)
    {
      if (result == null)
        throw new ArgumentNullException("result");
      if (output == null)
        throw new ArgumentNullException("output");

      // CloseOutput false leaves the caller's TextWriter open when the using block disposes the
      // XmlWriter, which also flushes what it has buffered.
      using (var writer = XmlWriter.Create(output, new XmlWriterSettings { Indent = true, CloseOutput = false }))
      {
        writer.WriteStartDocument();
        writer.WriteStartElement("DuplicatesReport");
        writer.WriteAttributeString("ToolsVersion", toolsVersion.ToString());

        writer.WriteStartElement("Statistics");
        writer.WriteElementString("CodebaseCost", Number(result.CodebaseCost));
        // Both totals are summed from the duplicates on each read: a duplicate of cost 40 with 3
        // fragments adds 40 here and 120 to TotalFragmentsCost.
        writer.WriteElementString("TotalDuplicatesCost", Number(result.TotalDuplicatesCost));
        writer.WriteElementString("TotalFragmentsCost", Number(result.TotalFragmentsCost));
        writer.WriteEndElement();

        writer.WriteStartElement("Files");
        foreach (var file in result.Files)
        {
          writer.WriteStartElement("File");
          writer.WriteAttributeString("Path", file.FullPath);
          writer.WriteEndElement();
        }
        writer.WriteEndElement();

        writer.WriteStartElement("Duplicates");
        // Duplicates are written in the result's order, which DupFinder makes costliest first.
        foreach (var duplicate in result.Duplicates)
        {
          writer.WriteStartElement("Duplicate");
          writer.WriteAttributeString("Cost", Number(duplicate.Cost));
          // Fragments come out in the list's order, which DupFinder sorts by file path, then start
          // offset.
          foreach (var fragment in duplicate.Fragments)
          {
            writer.WriteStartElement("Fragment");
            writer.WriteAttributeString("File", fragment.File.FullPath);
            writer.WriteAttributeString("StartLine", Number(fragment.StartLine));
            writer.WriteAttributeString("EndLine", Number(fragment.EndLine));
            writer.WriteAttributeString("StartOffset", Number(fragment.StartOffset));
            writer.WriteAttributeString("EndOffset", Number(fragment.EndOffset));
            // WriteElementString escapes the fragment's text, so code containing < or & still
            // gives well-formed XML.
            if (IncludeFragmentText)
              writer.WriteElementString("Text", fragment.Text);
            writer.WriteEndElement();
          }
          writer.WriteEndElement();
        }
        writer.WriteEndElement();

        writer.WriteEndElement();
        writer.WriteEndDocument();
      }
    }

    private static string Number(int value)
    {
      // With invariant formatting, a program parsing the report sees the same digits under any
      // culture.
      return value.ToString(CultureInfo.InvariantCulture);
    }
  }
}
