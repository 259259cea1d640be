using JetBrains.Util;

namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// An attribute that a compiler keeps in flags or tables rather than in a CustomAttribute row (such as Serializable or MarshalAs), written out as an attribute.
  /// </summary>
  public interface ICompilerSpecificAttribute
  {
    string AttributeType { get; }
    MetadataAttributeValue[] PositionalArguments { get; }
    Pair<string, MetadataAttributeValue>[] NamedArguments { get; }
  }
}
