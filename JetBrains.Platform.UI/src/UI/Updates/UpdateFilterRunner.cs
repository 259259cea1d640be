/*
 * Applies an XSLT update filter to XML describing the local environment and deserializes the
 * output into update descriptions. RunFilter buffers the stylesheet, records its text, lets the
 * caller write the environment XML, transforms it, then parses the result. Each stage's string is
 * stored on the test result before the next step runs, so earlier stages stay visible if a later
 * one throws. UpdateInfo is the serialized shape of one update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Xsl;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.UI.Updates.Utils;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.UI.Updates
{
  public static class UpdateFilterRunner {

    /// <summary>
    /// Reads input to its end in 32768-byte chunks into a new memory stream and rewinds that copy
    /// to position 0; the input is neither rewound nor disposed.
    /// </summary>
    private static MemoryStream CopyStream(Stream input) {
      var memoryStream = new MemoryStream();
      var buffer = new byte[0x8000];
      while (true) {
        var bytesRead = input.Read(buffer, 0, buffer.Length);
        if (bytesRead <= 0) {
          memoryStream.Position = 0;
          return memoryStream;
        }
        memoryStream.Write(buffer, 0, bytesRead);
      }
    }

    /// <exception cref="InvalidOperationException">Failed to run.</exception>
    /// <exception cref="XsltException">Various XSLT exceptions.</exception>
    [NotNull] public static IList<UpdateInfo> RunFilter([NotNull]Stream streamFilter, [NotNull] Action<XmlWriter> FWriteLocalEnvironmentData, [CanBeNull]UpdateXsltTestResult testResult) {
      if (streamFilter == null)
        throw new ArgumentNullException("streamFilter");
      if (FWriteLocalEnvironmentData == null)
        throw new ArgumentNullException("FWriteLocalEnvironmentData");

      // A null testResult is replaced by a local instance that is simply discarded.
      testResult = testResult ?? new UpdateXsltTestResult();

      var streamFilterCopy = CopyStream(streamFilter);

      // The StreamReader wraps a second copy, so disposing it leaves streamFilterCopy open; that
      // copy was read to its end, hence the rewind before copying it again.
      using (var reader = new StreamReader(CopyStream(streamFilterCopy))) {
        var xslt = reader.ReadToEnd();
        testResult.Xslt = xslt;
      }

      streamFilterCopy.Position = 0;

      // The stylesheet is compiled only when the delegate runs, with an empty argument list and a
      // null resolver.
      var FFilterXmlRunner = GetXslTransformer(CopyStream(streamFilterCopy));

      var resultBuilder = new StringBuilder();
      // The writer is disposed before the builder is read, so all environment XML is flushed into
      // it.
      using (XmlWriter writer = XmlWriter.Create(resultBuilder, XmlWriterEx.WriterSettings))
        FWriteLocalEnvironmentData(writer);

      testResult.FilterableData = resultBuilder.ToString();

      var resultXml = new StringBuilder();
      using (var stringReader = new StringReader(resultBuilder.ToString()))
      using (var xmlReader = XmlReader.Create(stringReader))
      using (var xmlWriter = XmlWriter.Create(resultXml, XmlWriterEx.WriterSettings))
        FFilterXmlRunner(xmlReader, xmlWriter);

      testResult.Xml = resultXml.ToString();

      IList<UpdateInfo> _updateInfos = null;
      using (var stringReader = new StringReader(resultXml.ToString()))
      using (var xmlReader = XmlReader.Create(stringReader))
        _updateInfos = GetResultParser()(xmlReader);

      // Deserialization failures already become an empty list in the parser, so this fires only
      // when the parser yields null.
      if (_updateInfos == null)
        throw new InvalidOperationException(string.Format("Failed to parse the list of update products produced by the filter. The result was Null."));

      return _updateInfos;
    }


    [NotNull] public static XslCompiledTransform StreamToXslt(Stream stream) {
      return GeneralUtil.With(new XslCompiledTransform(false), xslt => xslt.Load(XmlReader.Create(stream)));
    }

    private static Func<IList<UpdateInfo>> GetPipeRunner(Action<Action<XmlReader>> FPipe, Func<XmlReader, IList<UpdateInfo>> FParse) {
      return () => GeneralUtil.Return<IList<UpdateInfo>>(FRet =>
        FPipe(reader => FRet(FParse(reader))));
    }


    /// <summary>
    /// XmlSerializer reports malformed or mismatched XML as InvalidOperationException; that case is
    /// logged and becomes an empty list, so bad filter output means no updates instead of an
    /// exception.
    /// </summary>
    [NotNull] private static Func<XmlReader, IList<UpdateInfo>> GetResultParser() {
      return reader =>
        {
          try {
            return ((UpdateInfo[])(new XmlSerializer(typeof(UpdateInfo[]), new XmlRootAttribute(UpdateInfo.RootElementName)).Deserialize(reader)));
          } catch (InvalidOperationException ex) {
            Logger.LogExceptionSilently(ex);
            return EmptyList<UpdateInfo>.InstanceList;
          }
        };
    }

    [NotNull] private static Action<XmlReader, XmlWriter> GetXslTransformer([NotNull]Stream streamFilter) {
      return (reader, writer) =>
        StreamToXslt(streamFilter)
          .Transform(reader, new XsltArgumentList(), writer, null);
    }
  }

  [Serializable, XmlRoot, XmlType]
  public class UpdateInfo {
    public static readonly string RootElementName = "UpdateInfos";
    [XmlElement]public string CompanyName;
    [XmlElement]public string Description;
    [XmlElement]public string DownloadUri;
    [XmlElement]public string IconData;
    [XmlElement]public string InformationUri;

    [XmlElement]public bool IsFree;
    [XmlElement]public string PriceTag;
    [XmlElement]public string ProductFullName;
    [XmlElement]public string ProductName;
    [XmlElement]public string ProductVersion;
    /// <summary>
    /// Unknown attributes and elements of an entry are kept here rather than dropped during
    /// deserialization.
    /// </summary>
    [XmlAnyAttribute]public XmlAttribute[] ReservedA;
    [XmlAnyElement]public XmlElement[] ReservedE;
    [XmlElement]public string Title;
    [XmlElement]public string UpdateKind;


    /// <summary>
    /// A missing InformationUri throws unwrapped because it is checked outside the try; later
    /// failures, including a UriFormatException for a relative or malformed URI, are logged and
    /// rethrown wrapped with the update's identity.
    /// </summary>
    public void AssertVaild() {
      if (StringUtil.IsEmpty(InformationUri))
        throw new InvalidOperationException(string.Format("Information URI is the identity of the update and must be specified on each update info."));

      try {
        new Uri(InformationUri, UriKind.Absolute);

        if (StringUtil.IsEmpty(Title)) {
          throw new InvalidOperationException(string.Format("Title must be specified."));
        }
        if (StringUtil.IsEmpty(CompanyName)) {
          throw new InvalidOperationException(string.Format("CompanyName must be specified."));
        }
        if (StringUtil.IsEmpty(ProductName)) {
          throw new InvalidOperationException(string.Format("ProductName must be specified."));
        }
        if (StringUtil.IsEmpty(ProductVersion)) {
          throw new InvalidOperationException(string.Format("ProductVersion must be specified."));
        }
      } catch (Exception ex) {
        Logger.LogExceptionSilently(ex);
        throw new InvalidOperationException(string.Format("Invalid update info for {0}. {1}", StringUtil.QuoteIfNeeded(Identity), ex.Message), ex);
      }
    }

    [XmlIgnore, JetBrains.Annotations.NotNull] public string Identity {
      get {
        // Null fields concatenate as empty, so InformationUri u, a null DownloadUri and
        // ProductVersion 1.0 give u1.0.
        string identity = InformationUri + DownloadUri + ProductVersion;
        return identity ?? "";
      }
    }

    public enum PredefinedUpdateKinds {
      Service, Features, Preview
    }
  }
}
