/*
 * Serializes an NUnit TestResult to a temporary XML file with XmlResultVisitor, then feeds that
 * file to each requested formatter. Xml formatters copy the file or send its text as a message.
 * Plain formatters run an XSLT summary over it into a file or a message. The temporary file is
 * shared by all formatters in the loop and is deleted in the finally block whether formatting
 * succeeded or not.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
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
		private const string POSTFIX = "-results";
		private static readonly ILog LOG = LogManager.GetLogger(typeof (Formatter));
		/// <summary>
		/// Receives plain and xml output whenever a formatter has UseFile off.
		/// </summary>
		private readonly ITextMessage myTextMessage;

		public Formatter(ITextMessage myTextMessage)
		{
			this.myTextMessage = myTextMessage;
		}

		/// <summary>
		/// With null formatters the XML is still written and then deleted, so nothing is produced.
		/// Formatter types other than xml and plain are skipped.
		/// </summary>
		public void FormatResult(NUnitTestArguments testElement, TestResult result, NUnitFormatter[] formatters)
		{
			LOG.Info("Formatter started formatting output");
			string xmlFile = Path.GetTempFileName();
			LOG.DebugFormat("Tmp file: {0}", xmlFile);
			try
			{
				// The visitor must accept the whole result tree and Write must run before any
				// formatter reads xmlFile.
				XmlResultVisitor visitor = new XmlResultVisitor(xmlFile, result);
				result.Accept(visitor);
				visitor.Write();

				if (formatters != null)
				{
					foreach (NUnitFormatter formatter in formatters)
					{
						if (formatter.Type == FormatterType.xml)
							FormatXml(xmlFile, result, formatter);
						else if (formatter.Type == FormatterType.plain)
							FormatPlain(xmlFile, result, formatter, testElement);
					}
				}
			}
			catch (Exception ex)
			{
				LOG.Error(ex);
				// Every failure is wrapped here, including a BuildException from
				// GetTransformReader, which becomes the inner exception.
				throw new BuildException("Test results could not be formatted.", ex);
			}
			finally
			{
				// A failed delete is only logged, so it cannot hide the original exception or turn
				// a success into a failure.
				try
				{
					if (File.Exists(xmlFile)) File.Delete(xmlFile);
				}
				catch (Exception ex)
				{
					LOG.Error("Failed to delete file: " + xmlFile, ex);
				}
			}

		}

		private void FormatPlain(string xmlResultFile, TestResult result, NUnitFormatter formatter, NUnitTestArguments testElement)
		{
			if (formatter.UseFile)
			{
				string outfile = GetOutputFile(formatter, result);
				LOG.DebugFormat("Format plain to {0}", outfile);
				// The using block disposes the writer, so the summary is flushed to disk before
				// the method returns.
				using (TextWriter writer = new StreamWriter(outfile))
				{
					CreateSummaryDocument(xmlResultFile, writer, testElement);
				}
			}
			else
			{
				TextWriter writer = new StringWriter();
				CreateSummaryDocument(xmlResultFile, writer, testElement);
				LOG.Debug("Format plain to message");
				myTextMessage.Message(DateTime.Now, writer.ToString(), Status.NORMAL);
			}
		}

		/// <summary>
		/// Builds the name as result name + "-results" + extension, e.g. "Tests.dll" and ".txt"
		/// give "Tests.dll-results.txt". If OutputDirectory is set, the directory is created when
		/// missing and the name is placed under its full path; otherwise the path stays relative to
		/// the current directory.
		/// </summary>
		private static string GetOutputFile(NUnitFormatter formatter, TestResult result)
		{
			string outfile = result.Name + POSTFIX + formatter.Extension;

			if (formatter.OutputDirectory != null)
			{
				if (!Directory.Exists(formatter.OutputDirectory))
					Directory.CreateDirectory(formatter.OutputDirectory);
				outfile = Path.Combine(Path.GetFullPath(formatter.OutputDirectory), Path.GetFileName(outfile));
			}

			return outfile;
		}

		private void FormatXml(string xmlResultFile, TestResult result, NUnitFormatter formatter)
		{
			if (formatter.UseFile)
			{
				string outfile = GetOutputFile(formatter, result);
				LOG.DebugFormat("Format xml to {0}", outfile);
				// Overwrites any existing file of the same name.
				File.Copy(xmlResultFile, outfile, true);
			}
			else
			{
				LOG.DebugFormat("Format xml to message");
				/* Dump the xml into the message rather than a file */
				using (StreamReader sr = new StreamReader(xmlResultFile))
				{
					// Only the first line is dropped, so this assumes the declaration sits alone
					// on that line.
					sr.ReadLine(); // Discard the first line (encoding)
					StringBuilder sb = new StringBuilder();
					while (sr.Peek() > -1)
						sb.Append(sr.ReadLine().Trim()).Append(Environment.NewLine);
					myTextMessage.Message(DateTime.Now,
					                      sb.ToString(), Status.NORMAL);
				}
			}
		}

		/// <summary>
		/// Applies the stylesheet from GetTransformReader to the result XML and writes the text to
		/// the caller's writer. The writer is not closed here.
		/// </summary>
		private static void CreateSummaryDocument(string resultFile, TextWriter writer, NUnitTestArguments test)
		{
			XPathDocument document = new XPathDocument(resultFile);
			XslTransform transformer = new XslTransform();
			XmlTextReader reader = GetTransformReader(test);
			transformer.Load(reader);
			transformer.Transform(document, null, writer);
		}

		private static XmlTextReader GetTransformReader(NUnitTestArguments test)
		{
			XmlTextReader reader;
			// Without a user stylesheet, the Summary.xslt string is taken from NUnit.Util's
			// "NUnit.Util.Transform" resources.
			if (test.XsltFile == null)
			{
				Assembly assembly = Assembly.GetAssembly(typeof (XmlResultVisitor));
				ResourceManager resManager = new ResourceManager("NUnit.Util.Transform", assembly);
				string transform = (string)resManager.GetObject("Summary.xslt", CultureInfo.InvariantCulture);
				reader = new XmlTextReader(new StringReader(transform));
			}
			else
			{
				if (test.XsltFile == null || !File.Exists(test.XsltFile))
				{
					// A missing user stylesheet fails here, before any output file is opened.
					throw new BuildException(string.Format(CultureInfo.InvariantCulture, "Transform file '{0}' does not exist.", test.XsltFile == null ? "null" : test.XsltFile));
				}
				reader = new XmlTextReader(Path.GetFullPath(test.XsltFile));
				// DTDs in a user stylesheet are ignored rather than processed.
				reader.DtdProcessing = DtdProcessing.Ignore;
			}
			return reader;
		}
	}
}
