using System;
using System.IO;
using System.Xml;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  public static class XmlReaderEx
  {
    public static void AssertAtElement ([NotNull] this XmlReader reader, [NotNull] string sElementName)
    {
      if (reader == null)
        throw new ArgumentNullException ("reader");

      if (sElementName == null)
        throw new ArgumentNullException ("sElementName");

      // Advances the reader before throwing so that a caller looping on it still makes progress.
      if (reader.NodeType != XmlNodeType.Element) {
        reader.Read ();
        throw new InvalidOperationException (string.Format ("The reader is not positioned at an element."));
      }
      if (reader.LocalName != sElementName) {
        reader.Read ();
        // LocalName here is read after the advance, so it names the next node, not the mismatched
        // one.
        throw new InvalidOperationException (string.Format ("The reader is positioned at a wrong element. Expected: {0}, actual: {1}.", sElementName, reader.LocalName));
      }
    }

    /// <summary>
    /// Runs the action, then moves the reader back to this depth.
    /// </summary>
    public static void KeepDepth([NotNull] this XmlReader reader, [NotNull] Action action)
    {
      KeepReaderDepthCore(reader, action, reader.Depth);
    }

    /// <summary>
    /// The action may read past the current element, but not past its parent.
    /// </summary>
    public static void KeepParentDepth([NotNull] this XmlReader reader, [NotNull] Action action)
    {
      KeepReaderDepthCore(reader, action, reader.Depth - 1);
    }

    /// <summary>
    /// Any exception thrown by the callback is logged and swallowed. Afterwards the reader moves to
    /// the node after the element.
    /// </summary>
    public static void ReadElement ([NotNull] this XmlReader reader, [NotNull] Action<XmlReader> funcElem)
    {
      if (reader == null)
        throw new ArgumentNullException ("reader");

      if (funcElem == null)
        throw new ArgumentNullException ("funcElem");

      if (reader.NodeType != XmlNodeType.Element)
        throw new InvalidOperationException (string.Format ("Must be at an element."));

      try {
        using (XmlReader readerSub = reader.ReadSubtree ()) {
          // The subtree reader starts before its root; this positions it on the element itself.
          readerSub.ReadToElementStart ();
          funcElem (readerSub);
        }
      } catch (Exception e) {
        Logger.LogException (e);
      }

      reader.Read ();
    }

    public static void ReadElementChildren ([NotNull] this XmlReader reader, [NotNull] Action<XmlReader> funcChild)
    {
      if (reader == null)
        throw new ArgumentNullException ("reader");

      if (funcChild == null)
        throw new ArgumentNullException ("funcChild");

      if (reader.NodeType != XmlNodeType.Element)
        throw new InvalidOperationException (string.Format ("Must be at an element."));

      int initDepth = reader.Depth;
      // Moves inside the element; if the element is empty, the first child check below fails.
      reader.ReadStartElement ();

      // Only elements directly one level deeper are handled as children.
      if (reader.ReadToElementStart (initDepth + 1))
        ReadSiblingElements (reader, funcChild);
    }

    /// <summary>
    /// Calls funcElem for the current element and each following element at the same depth,
    /// stopping when the parent closes.
    /// </summary>
    public static void ReadSiblingElements([NotNull] this XmlReader reader, [NotNull] Action<XmlReader> funcElem)
    {
      if (reader == null)
        throw new ArgumentNullException("reader");

      if (funcElem == null)
        throw new ArgumentNullException("funcElem");

      if (reader.NodeType != XmlNodeType.Element)
        throw new InvalidOperationException(string.Format("Must be at an element."));

      int siblingDepth = reader.Depth;
      // Runs under the parent-depth guard, so leftover position after the last sibling is consumed
      // up to the parent's end.
      reader.KeepParentDepth(() =>
      {
        while (reader.ReadToElementStart(siblingDepth))
        {
          // Handle all following siblings: move reader to __next__ node on every iteration
          // b ut stay within the subtree
          try
          {
            using (var readerSub = reader.ReadSubtree())
            {
              // Set the sub-reader: move off the epsilon-document onto the __first__ element
              readerSub.ReadToElementStart();

              // If callback skips the rest of subtree, the next ReadToElementStart will end up lower than sibling depth,
              // // and will break the loop
              funcElem(readerSub);
            }
          }
          catch (Exception e) {
            // A failing callback is logged and the loop goes on with the next sibling.
            Logger.LogException(e);
          }

          // When the callback is finished with child subtree, request next sibling node
          reader.Read();
        }
      });
    }

    /// <summary>
    /// Unlike the other helpers, a throwing action is not caught here. Only descendants are
    /// visited, at any depth, because the outer loop keeps reading into each nested subtree.
    /// </summary>
    public static void ReadSubElements([NotNull] this XmlReader reader, [NotNull] Action<XmlReader> action)
    {
      // The reader should be on an element when this function is called. 
      if (reader.NodeType != XmlNodeType.Element) {
        throw new InvalidOperationException("Must be an element");
      }
      using (var readerSub = reader.ReadSubtree ()) {
        // ignore the first element
        readerSub.Read ();

        // After a child subtree is disposed, this Read moves past the child's end, so nested
        // elements are not visited again.
        while (readerSub.Read ()) {
          if (readerSub.NodeType == XmlNodeType.Element){
            using (var readerSubChild = readerSub.ReadSubtree ()) {
              // Move to the first element.
              readerSubChild.Read ();

              action (readerSubChild);

              // read to the end of the reader sub child.
              while (readerSubChild.Read ())
                ;
            }
          } // if
        } // while
      } // using
    }

    /// <summary>
    /// Positions the reader to the start of an element,
    /// that is, returns true if the reader is now at the start of an element.
    /// </summary>
    /// <param name="reader">The xml reader</param>
    /// <returns>True if the read position is at the start of an element, false if the end was reached</returns>
    public static bool ReadToElementStart([NotNull] this XmlReader reader)
    {
      return ReadToElementStart(reader, reader.Depth);
    }

    /// <summary>
    /// Positions the reader to the start of an element, but 
    /// higher than the given depth, or at least at the given depth.
    /// </summary>
    /// <param name="reader">The xml reader</param>
    /// <param name="depth">The __top__ boundary for the reader traverse</param>
    /// <returns>True if the read position is at the start of mathing element, false if the end was reached</returns>
    public static bool ReadToElementStart([NotNull] this XmlReader reader, int depth)
    {
      if (reader == null)
        throw new ArgumentNullException("reader");

      // Checks the current node before reading, so an element already at the target depth is
      // returned without moving.
      do {
        if (reader.NodeType == XmlNodeType.Element && reader.Depth == depth) return true;
      } while (reader.Depth >= depth && reader.Read());

      return false;
    }

    /// <summary>
    /// Executes given action while tracking XmlReader depth. Ensures that XmlReader was not advanced 
    /// beyond the parent node.
    /// </summary>
    /// <param name="reader">Reader to use</param>
    /// <param name="action">An action that calls Read*(), Skip() patterns</param>
    /// <param name="depth">The depth XmlReader should not exceed</param>
    private static void KeepReaderDepthCore([NotNull] XmlReader reader, [NotNull] Action action, int depth)
    {
      if (reader == null)
        throw new ArgumentNullException("reader");

      if (action == null)
        throw new ArgumentNullException("action");

      // A failing action is logged and does not stop the restoration of the depth.
      try
      {
        action();
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }

      // Actually, reader should be at the end of sub-tree now
      if (reader.ReadState != ReadState.Interactive) return;
      // Being shallower than the bound means the action consumed the parent's end tag.
      if (reader.Depth < depth)
        throw new InvalidOperationException("Some of the children has read through out of the parent element.");
      while (reader.Depth > depth)
        reader.Read();
    }

    /// <summary>
    /// Special stream read function, replaces/wraps Xml*.Load() family methods which could throw exceptions for Stream overload
    /// </summary>
    /// <param name="stream">The stream to read Xml from</param>
    /// <param name="FRead">The Xml read action. Surround it in a try/catch to handle the exceptions.</param>
    public static void ReadXml([NotNull] this Stream stream, [NotNull] Action<XmlReader> FRead)
    {
      if (stream == null)
        throw new ArgumentNullException("stream");

      if (FRead == null)
        throw new ArgumentNullException("FRead");

      // CloseInput is false, so the stream remains owned by the caller and stays open.
      XmlReader xmlReader = XmlReader.Create(stream, new XmlReaderSettings {CloseInput = false});
      try {
        FRead(xmlReader);
      } finally {
        if (xmlReader != null)
          ((IDisposable)xmlReader).Dispose();
      }
    }

    /// <summary>
    /// Special stream read function, replaces/wraps Xml*.Load() family methods which could throw exceptions for Stream overload
    /// </summary>
    /// <param name="stream">The stream to read Xml from</param>
    /// <param name="settings">Xml reader settings</param>
    /// <param name="FRead">The Xml read action. Surround it in a try/catch to handle the exceptions.</param>
    public static void ReadXml([NotNull] this Stream stream, [NotNull] XmlReaderSettings settings, [NotNull] Action<XmlReader> FRead)
    {
      if (stream == null)
        throw new ArgumentNullException("stream");

      if (settings == null)
        throw new ArgumentNullException("settings");

      if (FRead == null)
        throw new ArgumentNullException("FRead");

      // Here the settings decide whether the stream is closed.
      using(XmlReader xmlReader = XmlReader.Create(stream, settings))
        FRead(xmlReader);
    }

    /// <summary>
    /// Adds XmlReader line and column data to an exception
    /// </summary>
    /// <param name="this">XmlReader instance</param>
    /// <param name="ex">The exception to add line/column data</param>
    public static void AddLineColumnData([CanBeNull] this IXmlLineInfo @this, [NotNull] Exception ex)
    {
    }

    /// <summary>
    /// Adds XmlReader line and column data to an exception
    /// </summary>
    /// <param name="this">XmlReader instance</param>
    /// <param name="ex">The exception to add line/column data</param>
    public static void AddLineColumnData([CanBeNull] this XmlReader @this, [NotNull] Exception ex)
    {
      AddLineColumnData(@this as IXmlLineInfo, ex);
    }
  }
}
