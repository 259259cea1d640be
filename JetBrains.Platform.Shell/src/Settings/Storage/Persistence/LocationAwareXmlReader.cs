/*
 * Wraps another XmlReader, forwarding its members to it, while tracking where the current node
 * sits in the element tree. Each Read first bumps an absolute node counter, then advances the
 * underlying reader, then updates a NodePosition from the new node type: one element index per
 * nesting level, the kind of the last tag passed, and how many non-tag nodes followed that tag.
 * Callers take positions as clones or as the live value, order and compare them, test ancestry,
 * and map a position onto an XmlDocument element through XPath. Line info is forwarded when the
 * underlying reader provides it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using JetBrains.Util.dataStructures;
using JetBrains.Annotations;
using JetBrains.Util;
using XmlNodeType=System.Xml.XmlNodeType;

namespace JetBrains.Application.Settings.Storage.Persistence
{
  /// <summary>
  /// An <see cref="XmlReader"/> that tracks the position of the current node, see <see cref="CurrentPositionSnapshot"/>. 
  /// </summary>
  /// <remarks>Only call <see cref="Read"/> directly, otherwise it throws off the position tracking.</remarks>
  public class LocationAwareXmlReader : XmlReader, IXmlLineInfo
  {
    private readonly XmlReader myUnderlyingReader;
    /// <summary>
    /// Null when the underlying reader has no line info; the IXmlLineInfo members then report no
    /// info and zeros.
    /// </summary>
    private readonly IXmlLineInfo myUnderlyingLineInfo;

    /// <summary>
    /// Counts Read calls, each ResolveEntity and the first Close, whether or not the Read
    /// succeeded.
    /// </summary>
    private int myNodeAbsoluteIndex;
    /// <summary>
    /// Mutable struct updated in place by Read_AdvancePosition; its index list holds one entry per
    /// nesting level, each the zero-based index of an element among its element siblings.
    /// </summary>
    private NodePosition myCurrentNodePosition;

    /// <summary>
    /// Guards Close so the counter and position reset happen once, while the underlying Close is
    /// still forwarded on every call.
    /// </summary>
    private bool myIsCloseCalled;

    public LocationAwareXmlReader([NotNull] XmlReader underlyingReader)
    {
      if (underlyingReader == null) throw new ArgumentNullException("underlyingReader");
      myUnderlyingReader = underlyingReader;
      myUnderlyingLineInfo = underlyingReader as IXmlLineInfo;
    }

    #region XmlReader implementation

    public override string GetAttribute(string name)
    {
      return myUnderlyingReader.GetAttribute(name);
    }

    public override string GetAttribute(string name, string namespaceURI)
    {
      return myUnderlyingReader.GetAttribute(name, namespaceURI);
    }

    public override string GetAttribute(int i)
    {
      return myUnderlyingReader.GetAttribute(i);
    }

    public override bool MoveToAttribute(string name)
    {
      return myUnderlyingReader.MoveToAttribute(name);
    }

    public override bool MoveToAttribute(string name, string ns)
    {
      return myUnderlyingReader.MoveToAttribute(name, ns);
    }

    public override void MoveToAttribute(int i)
    {
      myUnderlyingReader.MoveToAttribute(i);
    }

    public override bool MoveToFirstAttribute()
    {
      return myUnderlyingReader.MoveToFirstAttribute();
    }

    public override bool MoveToNextAttribute()
    {
      return myUnderlyingReader.MoveToNextAttribute();
    }

    public override bool MoveToElement()
    {
      return myUnderlyingReader.MoveToElement();
    }

    public override bool ReadAttributeValue()
    {
      return myUnderlyingReader.ReadAttributeValue();
    }

    public override bool Read()
    {
      // Incremented before the underlying Read, so the final Read that returns false at end of
      // input is counted too.
      myNodeAbsoluteIndex++;
      var result = myUnderlyingReader.Read();
      // Updated after the read so the position describes the node that is now current.
      Read_AdvancePosition();
      return result;
    }

    private void Read_AdvancePosition()
    {
      // Example, starting inside element a at [0] with kind Opening, for <a><b/><c></c></a>: <b/>
      // pushes a 0 giving [0,0] EmptyElement; <c> follows a non-opening tag so the last entry is
      // bumped, giving [0,1] Opening; </c> follows its own opening tag, so the list stays [0,1]
      // Closing; </a> follows a closing tag, so the child entry is popped, giving [0] Closing.
      switch (myUnderlyingReader.NodeType)
      {
        case XmlNodeType.Element:
          // After an opening tag the new element is its first child, so a level is pushed; after a
          // closing or empty tag it is the next sibling, so the last entry is incremented.
          if (myCurrentNodePosition.ElementTagKind == NodePosition.ElementTagKinds.Opening)
          {
            myCurrentNodePosition.ElementIndices.Add(0);
          }
          else
          {
            myCurrentNodePosition.ElementIndices[myCurrentNodePosition.ElementIndices.Count - 1] =
              myCurrentNodePosition.ElementIndices[myCurrentNodePosition.ElementIndices.Count - 1]+1;
          }
          // Non-tag nodes counted since the previous tag belonged to the old position, so the
          // offset restarts at the new tag.
          myCurrentNodePosition.OffsetFromElementTag = 0;
          myCurrentNodePosition.ElementTagKind = myUnderlyingReader.IsEmptyElement ?
            NodePosition.ElementTagKinds.EmptyElement : NodePosition.ElementTagKinds.Opening;
          break;
        case XmlNodeType.EndElement:
          // If the previous tag opened this same element, the list already ends with it; otherwise
          // it ends with the last child element, which is dropped so the closing tag carries its
          // own element's indices.
          if (myCurrentNodePosition.ElementTagKind != NodePosition.ElementTagKinds.Opening)
            myCurrentNodePosition.ElementIndices.RemoveAt(myCurrentNodePosition.ElementIndices.Count - 1);
          myCurrentNodePosition.OffsetFromElementTag = 0;
          myCurrentNodePosition.ElementTagKind = NodePosition.ElementTagKinds.Closing;
          break;
        default:
          // Text, whitespace, comments and other non-tag nodes keep the element indices and are
          // told apart only by their count since the last tag.
          myCurrentNodePosition.OffsetFromElementTag = myCurrentNodePosition.OffsetFromElementTag + 1;
          break;
      }
    }

    public override void Close()
    {
      if (!myIsCloseCalled)
      {
        myIsCloseCalled = true;
        myNodeAbsoluteIndex++;
        // The position returns to the default: empty indices, kind None, offset 0.
        myCurrentNodePosition = new NodePosition();
      }
      myUnderlyingReader.Close();
    }

    public override string LookupNamespace(string prefix)
    {
      return myUnderlyingReader.LookupNamespace(prefix);
    }

    public override void ResolveEntity()
    {
      myNodeAbsoluteIndex++;
      // An expanded entity is tracked like one more non-tag node after the current tag.
      myCurrentNodePosition.OffsetFromElementTag = myCurrentNodePosition.OffsetFromElementTag + 1;
      myUnderlyingReader.ResolveEntity();
    }

    public override XmlNodeType NodeType
    {
      get { return myUnderlyingReader.NodeType; }
    }

    public override string LocalName
    {
      get { return myUnderlyingReader.LocalName; }
    }

    public override string NamespaceURI
    {
      get { return myUnderlyingReader.NamespaceURI; }
    }

    public override string Prefix
    {
      get { return myUnderlyingReader.Prefix; }
    }

    public override bool HasValue
    {
      get { return myUnderlyingReader.HasValue; }
    }

    public override string Value
    {
      get { return myUnderlyingReader.Value; }
    }

    public override int Depth
    {
      get { return myUnderlyingReader.Depth; }
    }

    public override string BaseURI
    {
      get { return myUnderlyingReader.BaseURI; }
    }

    public override bool IsEmptyElement
    {
      get { return myUnderlyingReader.IsEmptyElement; }
    }

    public override int AttributeCount
    {
      get { return myUnderlyingReader.AttributeCount; }
    }

    public override bool EOF
    {
      get { return myUnderlyingReader.EOF; }
    }

    public override ReadState ReadState
    {
      get { return myUnderlyingReader.ReadState; }
    }

    public override XmlNameTable NameTable
    {
      get { return myUnderlyingReader.NameTable; }
    }

    bool IXmlLineInfo.HasLineInfo()
    {
      // Reports line info only when the underlying reader implements IXmlLineInfo and itself has
      // the info.
      return myUnderlyingLineInfo != null && myUnderlyingLineInfo.HasLineInfo();
    }

    int IXmlLineInfo.LineNumber
    {
      get { return myUnderlyingLineInfo == null ? 0 : myUnderlyingLineInfo.LineNumber; }
    }

    int IXmlLineInfo.LinePosition
    {
      get { return myUnderlyingLineInfo == null ? 0 : myUnderlyingLineInfo.LinePosition; }
    }

    #endregion

    /// <summary>
    /// Gets the position of the node that is currently being read.
    /// </summary>
    public NodePosition CurrentPositionSnapshot()
    {
      // The index list is cloned so the snapshot keeps its values while reading continues.
      return myCurrentNodePosition.Clone();
    }

    /// <summary>
    /// Gets the position of the node that is currently being read.
    /// </summary>
    /// <remarks>The object returned is volatile; it will change with successive calls to <see cref="Read"/>.</remarks>
    public NodePosition CurrentPositionVolatile()
    {
      // Returns the stored struct without cloning its index list, unlike CurrentPositionSnapshot.
      return myCurrentNodePosition;
    }

    /// <summary>
    /// Gets the cumulative number of nodes (inclusive) read by <see cref="Read"/> on this reader so far.
    /// </summary>
    public int NodeAbsoluteIndex
    {
      get { return myNodeAbsoluteIndex; }
    }

    public override string ToString()
    {
      return string.Format("{0}({1} #{2:N0})", GetType().Name, myCurrentNodePosition, myNodeAbsoluteIndex);
    }

    public override XmlReaderSettings Settings
    {
      get { return myUnderlyingReader.Settings; }
    }

    public override string Name
    {
      get { return myUnderlyingReader.Name; }
    }

    public override bool IsDefault
    {
      get { return myUnderlyingReader.IsDefault; }
    }

    public override char QuoteChar
    {
      get { return myUnderlyingReader.QuoteChar; }
    }

    public override XmlSpace XmlSpace
    {
      get { return myUnderlyingReader.XmlSpace; }
    }

    public override string XmlLang
    {
      get { return myUnderlyingReader.XmlLang; }
    }

    public override System.Xml.Schema.IXmlSchemaInfo SchemaInfo
    {
      get { return myUnderlyingReader.SchemaInfo; }
    }

    public override Type ValueType
    {
      get { return myUnderlyingReader.ValueType; }
    }

    public override bool CanResolveEntity
    {
      get { return myUnderlyingReader.CanResolveEntity; }
    }

    public override bool CanReadBinaryContent
    {
      get { return myUnderlyingReader.CanReadBinaryContent; }
    }

    public override bool CanReadValueChunk
    {
      get { return myUnderlyingReader.CanReadValueChunk; }
    }

    public override bool HasAttributes
    {
      get { return myUnderlyingReader.HasAttributes; }
    }

    protected override void Dispose(bool disposing)
    {
      // Only the underlying reader is disposed, and only on explicit disposal; the tracking state
      // is left as it is.
      if (disposing)
        ((IDisposable)myUnderlyingReader).Dispose();
    }

    public override int ReadValueChunk(char[] buffer, int index, int count)
    {
      return myUnderlyingReader.ReadValueChunk(buffer, index, count);
    }

    /// <summary>
    /// A struct identifying a node in a read stream.
    /// </summary>
    public struct NodePosition : IEquatable<NodePosition>, IComparable<NodePosition>
    {
      /// <summary>
      /// Declared nullable, but every entry added in this file has a value, and CompareTo, ToString
      /// and GetXmlElementByPosition read .Value directly.
      /// </summary>
      public FrugalLocalList<int?> ElementIndices;
      /// <summary>
      /// Number of non-tag nodes read since the last element tag; 0 means the position is the tag
      /// itself.
      /// </summary>
      public int OffsetFromElementTag;
      /// <summary>
      /// With the indices this pins the node: Opening at [0,1] with offset 2 is the second non-tag
      /// node inside the element at [0,1].
      /// </summary>
      public ElementTagKinds ElementTagKind;

      public int Depth
      {
        get
        {
          int n = ElementIndices.Count;
          // Example: the opening tag at [0,1] has depth 2, while text just inside it (offset 1)
          // has depth 3, which lets IsDescendantOf see it as deeper than its element; text after a
          // closing tag keeps the closed element's count, the level of its siblings.
          if (ElementTagKind == ElementTagKinds.Opening && OffsetFromElementTag > 0) ++n; // must include character data as a node
          return n;
        }
      }

      public enum ElementTagKinds { None, Opening, Closing, EmptyElement }

      public NodePosition Clone()
      {
        var me = this;
        // The index list is cloned explicitly so the returned position can be kept while the
        // original keeps changing.
        me.ElementIndices = me.ElementIndices.Clone();
        return me;
      }

      public bool Equals(NodePosition other)
      {
        return other.ElementIndices.SequenceEqual(ElementIndices) && other.OffsetFromElementTag == OffsetFromElementTag &&
               other.ElementTagKind.Equals(ElementTagKind);
      }

      public override bool Equals(object obj)
      {
        if (ReferenceEquals(null, obj)) return false;
        if (obj.GetType() != typeof(NodePosition)) return false;
        return Equals((NodePosition) obj);
      }

      public override int GetHashCode()
      {
        unchecked
        {
          // Combines the same three fields that Equals compares, so equal positions hash alike.
          int result = ArrayUtil.GetHashCode<int?>(ElementIndices);
          result = (result*397) ^ OffsetFromElementTag;
          result = (result*397) ^ ElementTagKind.GetHashCode();
          return result;
        }
      }

      public static bool operator ==(NodePosition left, NodePosition right)
      {
        return left.Equals(right);
      }

      public static bool operator !=(NodePosition left, NodePosition right)
      {
        return !left.Equals(right);
      }

      public int CompareTo(NodePosition other)
      {
        int result;
        // Indices are compared level by level over the shared prefix, and the first difference
        // decides, e.g. [0,1] sorts before [0,2,5].
        var n = Math.Min(ElementIndices.Count, other.ElementIndices.Count);
        for (int i = 0; i < n; ++i)
          if ((result = ElementIndices[i].Value.CompareTo(other.ElementIndices[i].Value)) != 0)
            return result;
        if ((result = ElementIndices.Count.CompareTo(other.ElementIndices.Count)) != 0)
        {
          // When one list is a prefix of the other, the shorter refers to an ancestor's tag: an
          // Opening tag comes before everything inside it, any other kind comes after. Example:
          // Opening [0] against [0,3] gives -1, Closing [0] against [0,3] gives +1.
          var kind = result < 0 ? ElementTagKind : other.ElementTagKind;
          return kind == ElementTagKinds.Opening ? result : -result;
        }
        // With equal indices, tags order by the enum's declared order None, Opening, Closing,
        // EmptyElement, and then by how many non-tag nodes follow the tag.
        if ((result = ElementTagKind.CompareTo(other.ElementTagKind)) != 0)
          return result;
        return OffsetFromElementTag.CompareTo(other.OffsetFromElementTag);
      }

      public override string ToString()
      {
        // A leading slash marks a closing tag and a trailing slash an empty element, mimicking tag
        // syntax; the offset follows the plus sign.
        return string.Format(
          "<{0}{1}{2}>+{3:N0}",
          ElementTagKind == ElementTagKinds.Closing ? "/" : "",
          ElementIndices.AggregateString("=", "-", (builder, n) => builder.AppendFormat("{0:N0}", n.Value)),
          ElementTagKind == ElementTagKinds.EmptyElement ? "/" : "",
          OffsetFromElementTag);
      }

      public static bool operator <(NodePosition α, NodePosition β) { return α.CompareTo(β) < 0; }
      public static bool operator >(NodePosition α, NodePosition β) { return α.CompareTo(β) > 0; }

      // In node index terms, this node is a descendant of the given element if:
      //  - this node is deeper than the parent
      //  - the shorter prefix (whose length equals the parent's) matches the parent's

      public bool IsDescendantOf(NodePosition parent)
      {
        NodePosition me = this;
        // Only an element tag itself (offset 0, opening or empty) can be an ancestor; a text or
        // closing-tag position gives false.
        if (!parent.IsElement()) return false;
        // Example: a parent opening tag at [0,1] has depth 2; text inside it at [0,1] Opening
        // offset 2 has depth 3 and its indices start with [0,1], so it is a descendant; the
        // element's own closing tag at [0,1] has depth 2 and is not.
        if (me.Depth <= parent.Depth) return false;
        if (!me.ElementIndices.Take(parent.ElementIndices.Count).SequenceEqual(parent.ElementIndices)) return false;
        return true;
      }

      public bool IsElement()
      {
        return (ElementTagKind == ElementTagKinds.Opening || ElementTagKind == ElementTagKinds.EmptyElement) && OffsetFromElementTag == 0;
      }

      public static NodePosition CreateFromXmlElement([NotNull] XmlElement xmlElement)
      {
        if (xmlElement == null) throw new ArgumentNullException("xmlElement");
        // The offset stays 0, so the result describes the element's own tag, which IsElement
        // accepts.
        var result = new NodePosition {ElementIndices = {}};
        foreach (int n in CreateFromXmlElement_GetElementIndices(xmlElement))
          result.ElementIndices.Add(n);
        result.ElementTagKind = xmlElement.IsEmpty ? ElementTagKinds.EmptyElement : ElementTagKinds.Opening;
        return result;
      }

      [NotNull]
      private static List<int> CreateFromXmlElement_GetElementIndices([NotNull] XmlElement xmlElement)
      {
        if (xmlElement == null) throw new ArgumentNullException("xmlElement");
        // A detached element has no position; the recursion ends only at a parent that is not an
        // element, such as the document node.
        if (xmlElement.ParentNode == null) throw new InvalidOperationException("Unparented element.");
        var parentElt = xmlElement.ParentNode as XmlElement;
        // Indices are built root first: the parent's list is computed recursively and this
        // element's sibling index is appended last.
        var result = parentElt != null ? CreateFromXmlElement_GetElementIndices(parentElt) : new List<int>();
        int index = 0;
        // Only element siblings count, as in the reader's numbering, so an element preceded by a
        // text node, a comment and two elements gets index 2.
        for (var n = xmlElement.PreviousSibling; n != null; n = n.PreviousSibling)
          if (n is XmlElement) ++index;
        result.Add(index);
        return result;
      }

      [NotNull]
      public XmlElement GetXmlElementByPosition([NotNull] XmlDocument xmlDoc)
      {
        if (xmlDoc == null) throw new ArgumentNullException("xmlDoc");
        var path = ElementIndices.Select(n => string.Format("/*[{0}]", n.Value+1)).AggregateString("", (Func<StringBuilder, string, StringBuilder>)null);
        var xmlElt = (XmlElement) xmlDoc.SelectSingleNode(path);
        if (xmlElt == null) throw new InvalidOperationException(string.Format(
          "Couldn't find element by position {0}. The XPath expression {1} yielded no results.", this, path.QuoteIfNeeded()));
        // The found element's position is recomputed from the DOM and must match exactly,
        // otherwise the lookup throws.
        if (!CreateFromXmlElement(xmlElt).ElementIndices.SequenceEqual(ElementIndices))
          throw new InvalidOperationException(string.Format(
            "Element-by-position yielded a wrong element, expected position {0}, got position {1}.",
            this, CreateFromXmlElement(xmlElt)));
        return xmlElt;
      }
    }
  }
}
