using System.Collections;
using System.Xml;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  /// <summary>
  /// Provides the ability to persist own state to a provided xml element
  /// and restore own state from the xml element.
  /// UI related state shouldn't be store and restored by implementor.
  /// Returned XmlElement should not contain nested tags.
  /// Implementor can use its own format to store and restore the state.
  /// </summary>
  public interface IXmlExternalizable
  {
    /// <summary>
    /// Restores own state from the given XmlElement.
    /// </summary>
    void ReadFromXml([CanBeNull]XmlElement element);

    /// <summary>
    /// Store own state to the given XmlElement.
    /// </summary>
    void WriteToXml([NotNull]XmlElement element);
  }

  /// <summary>
  /// Streaming counterpart of IXmlExternalizable: state is read from an XmlReader and written to an
  /// XmlWriter instead of an XmlElement.
  /// </summary>
  public interface IXmlStreamExternalizable
  {
    /// <summary>
    /// Restores own state from the given XmlReader.
    /// </summary>
    void ReadFromXml([NotNull]XmlReader reader);

    /// <summary>
    /// Store own state to the given XmlWriter.
    /// </summary>
    void WriteToXml([NotNull]XmlWriter writer);
  }

  /// <summary>
  /// This interface indicates that the component should be registered
  /// instead of simply restored after the xml storage has been parsed.
  /// Optional component parameters are stored at the shared extraData dictionary.
  /// </summary>
  public interface IXmlRegistrable
  {
    /// <summary>
    /// Should create a new component with the given parameters from the
    /// element xml element and register it somewhere.
    /// </summary>
    void RegisterFromXml(XmlElement element, IDictionary extraData);
  }
}
