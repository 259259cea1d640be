/*
 * Turns a finished NUnit result tree into the requested reports. FormatResult first writes the
 * whole result as NUnit XML into a temporary file and then hands that file to each formatter. XML
 * formatters copy the file or send its lines as a build message. Plain formatters run it through
 * an XSLT summary stylesheet and write the text to a file or a message. The temporary file is
 * deleted in every case, and any formatting failure is logged and rethrown as a BuildException.
 */
using System;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using JetBrains.BuildServer.CommonLoggers;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon.NUnit;
using log4net;
using NUnit.Core;
using NUnit.Util;

namespace JetBrains.SyneLio.NUnitLauncher
{
  [ComponentImplementation]
  public class Formatter : IFormatter
  {
    private static readonly ILog LOG = LogManager.GetLogger(typeof(Formatter));
		private const string POSTFIX = "-results";
		private readonly ITextMessage myTextMessage;

    public Formatter(ITextMessage myTextMessage)
    {
      this.myTextMessage = myTextMessage;
    }

    public void FormatResult(NUnitTestArguments testElement, TestResult result, NUnitFormatter[] formatters)
		{
      LOG.Info("Formatter started formatting output");
      string tmpResultFile = Path.GetTempFileName();
      LOG.DebugFormat("Tmp file: {0}", tmpResultFile);

      try
			{
        // The visitor has to see the whole tree through Accept before Write stores it in the file
        // that every formatter below reads.
        XmlResultVisitor resultVisitor = new XmlResultVisitor(tmpResultFile, result);
        result.Accept(resultVisitor);
        resultVisitor.Write();

        // A null formatter array produces no reports; only the temporary file is written and then
        // removed.
        if(formatters != null)
        {
          foreach (NUnitFormatter formatter in formatters)
          {
            if (formatter.Type == FormatterType.Xml)
            {
              FormatXml(tmpResultFile, result, formatter);
            }
            else if (formatter.Type == FormatterType.Plain)
            {
              FormatPlain(tmpResultFile, result, formatter, testElement);
            }
          }
        }
      }
      catch (Exception ex)
      {
        LOG.Error(ex);
        throw new BuildException("Test results could not be formatted.", ex);
      }
      finally
      {
        // Cleanup errors are only logged, so they do not replace the outcome or exception of the
        // formatting itself.
        try
        {
          if (File.Exists(tmpResultFile))
            File.Delete(tmpResultFile);
        }
        catch (Exception ex)
        {
          LOG.Error("Failed to delete file: " + tmpResultFile, ex);
        }
      }
    }

    private void FormatPlain(string xmlResultFile, TestResult result, NUnitFormatter formatter, NUnitTestArguments testElement)
    {
      if (formatter.UseFile)
      {
        string outputFile = GetOutputFile(formatter, result);
        LOG.DebugFormat("Format plain to {0}", outputFile);
        using (TextWriter writer = new StreamWriter(outputFile))
        {
          CreateSummaryDocument(xmlResultFile, writer, testElement);
        }
      }
      else
      {
        // Without a file, the summary is built in memory and sent as a single normal-status text
        // message.
        TextWriter writer = new StringWriter();
        CreateSummaryDocument(xmlResultFile, writer, testElement);
        LOG.Debug("Format plain to message");
        myTextMessage.Message(DateTime.Now, writer.ToString(), Status.Normal);
      }       
    }

    /// <summary>
    /// Builds "&lt;result name&gt;-results&lt;extension&gt;". With an output directory (created if
    /// missing), only the file-name part is kept and placed under the directory's full path; for
    /// example, name C:\b\Lib.dll with ".xml" gives Lib.dll-results.xml there. Without a directory
    /// the name is used as-is, relative to the working directory.
    /// </summary>
    private static string GetOutputFile(NUnitFormatter formatter, TestResult result)
    {
      string fileName = result.Name + POSTFIX + formatter.Extension;
      if (formatter.OutputDirectory != null)
      {
        if (!Directory.Exists(formatter.OutputDirectory))
          Directory.CreateDirectory(formatter.OutputDirectory);
        fileName = Path.Combine(Path.GetFullPath(formatter.OutputDirectory), Path.GetFileName(fileName));
      }
      return fileName;
    }

    private void FormatXml(string xmlResultFile, TestResult result, NUnitFormatter formatter)
    {
      if (formatter.UseFile)
      {
        string outputFile = GetOutputFile(formatter, result);
        LOG.DebugFormat("Format xml to {0}", outputFile);
        // Overwrites an existing report of the same name.
        File.Copy(xmlResultFile, outputFile, true);
      }
      else
      {
        LOG.DebugFormat("Format xml to message");
        using (StreamReader reader = new StreamReader(xmlResultFile))
        {
          reader.ReadLine(); // xml header: <?xml version="1.0" encoding="utf-8" standalone="no"?>
          StringBuilder builder = new StringBuilder();
          while (reader.Peek() > -1)
          {
            // Each remaining line is trimmed of indentation and ended with the platform newline,
            // so the message carries compact XML.
            builder.Append(reader.ReadLine().Trim()).Append(Environment.NewLine);
          }
          myTextMessage.Message(DateTime.Now, builder.ToString(), Status.Normal);
        }
      }
    }

    /// <summary>
    /// Applies the user's stylesheet when XsltFile is set, otherwise NUnit's built-in summary
    /// transform, to the temporary XML file.
    /// </summary>
    private static void CreateSummaryDocument(string resultFile, TextWriter writer, NUnitTestArguments test)
    {
      XPathDocument doc = new XPathDocument(resultFile);

      XslTransform xslt = new XslTransform();
      XmlTextReader reader = GetTransformReader(test);
      xslt.Load(reader);
      xslt.Transform(doc, null, writer);
    }

    private static XmlTextReader GetTransformReader(NUnitTestArguments test)
    {
      XmlTextReader reader;
      if (test.XsltFile == null)
      {
        // The default stylesheet is the Summary.xslt resource in NUnit.Util's Transform resources,
        // found through the assembly that defines XmlResultVisitor.
        Assembly transformAssembly = Assembly.GetAssembly(typeof(XmlResultVisitor));
        ResourceManager resManager = new ResourceManager("NUnit.Util.Transform", transformAssembly);
        string str = (string)resManager.GetObject("Summary.xslt", System.Globalization.CultureInfo.InvariantCulture);
        reader = new XmlTextReader(new StringReader(str));
      }
      else
      {
        if (test.XsltFile == null || !File.Exists(test.XsltFile))
          throw new BuildException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Transform file '{0}' does not exist.",
            (test.XsltFile == null) ? "null" : test.XsltFile));

        reader = new XmlTextReader(Path.GetFullPath(test.XsltFile));
      }
      // With no resolver, loading the stylesheet does not fetch external resources it refers to.
      reader.XmlResolver = null;
      return reader;
    }
  }
}
