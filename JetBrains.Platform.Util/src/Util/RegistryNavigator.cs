using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using JetBrains.Annotations;
using Microsoft.Win32;

namespace JetBrains.Util
{
  /// <summary>
  /// Reads the registry as an XML tree for XPath: under the root element "registry" are the hives,
  /// each key is an element named after it, and its named values are its attributes. An element's
  /// value is the key's default value. Names that are not XML names are encoded with
  /// <see cref="XmlConvert.EncodeLocalName"/>.
  /// </summary>
  public class RegistryNavigator : XPathNavigator
  {
    private const string RootName = "registry";

    /// <summary>
    /// The hives in this order are the children of the "registry" element. OpenKey matches the
    /// first path name against RegistryKey.Name, e.g. "HKEY_CURRENT_USER".
    /// </summary>
    private static readonly RegistryKey[] ourHives =
      {Registry.ClassesRoot, Registry.CurrentUser, Registry.LocalMachine, Registry.Users, Registry.CurrentConfig};

    /// <summary>
    /// Clones share this table, so names returned by LocalName are atomized in one table.
    /// </summary>
    private readonly XmlNameTable myNameTable;
    /// <summary>Null at the document root; empty at the "registry" element; else hive and key names.</summary>
    [CanBeNull] private List<string> myPath;
    /// <summary>The value name of the current attribute, or null when on an element.</summary>
    [CanBeNull] private string myAttribute;

    /// <summary>
    /// Starts at the document root, where the path is null.
    /// </summary>
    public RegistryNavigator() : this(new NameTable(), null, null)
    {
    }

    private RegistryNavigator(XmlNameTable nameTable, List<string> path, string attribute)
    {
      myNameTable = nameTable;
      myPath = path;
      myAttribute = attribute;
    }

    [CanBeNull]
    private static RegistryKey OpenKey([NotNull] IList<string> path)
    {
      // The first name must be a hive name as GetChildren gives it; an unknown name yields null.
      // The path must not be empty.
      var hive = ourHives.FirstOrDefault(key => key.Name == path[0]);
      if (hive == null || path.Count == 1) return hive;
      // The remaining names are joined into one subkey path, e.g. ["HKEY_CURRENT_USER",
      // "Software", "A"] opens "Software\A" under the current-user hive. A missing key gives null.
      return hive.OpenSubKey(string.Join("\\", path.Skip(1).ToArray()));
    }

    /// <summary>The names of the elements under the element at the path.</summary>
    [NotNull]
    private static string[] GetChildren([NotNull] IList<string> path)
    {
      // The children of the "registry" element are the hive names, taken without reading the
      // registry.
      if (path.Count == 0) return ourHives.Select(hive => hive.Name).ToArray();
      try
      {
        // The key is reopened on every call, so moves see the registry as it is now; a key deleted
        // in the meantime has no children.
        using (var key = OpenKey(path))
          return key == null ? new string[0] : key.GetSubKeyNames();
      }
      catch (Exception e)
      {
        // A key that cannot be read shows as one without children.
        Logger.LogExceptionSilently(e);
        return new string[0];
      }
    }

    [NotNull]
    private static string[] GetValueNames([NotNull] IList<string> path)
    {
      // The "registry" element has no attributes.
      if (path.Count == 0) return new string[0];
      try
      {
        using (var key = OpenKey(path))
          return key == null ? new string[0] : key.GetValueNames().Where(name => name.Length > 0).ToArray();
      }
      catch (Exception e)
      {
        Logger.LogExceptionSilently(e);
        return new string[0];
      }
    }

    public override XPathNavigator Clone()
    {
      // The path list is copied so that moving the clone leaves this navigator where it is.
      return new RegistryNavigator(myNameTable, myPath == null ? null : new List<string>(myPath), myAttribute);
    }

    public override bool IsSamePosition(XPathNavigator other)
    {
      var navigator = other as RegistryNavigator;
      // Two elements both have a null attribute, so this check also holds for elements.
      if (navigator == null || navigator.myAttribute != myAttribute) return false;
      // A null path is the document root, which matches only another root.
      if (myPath == null || navigator.myPath == null) return myPath == navigator.myPath;
      return myPath.SequenceEqual(navigator.myPath);
    }

    public override bool MoveTo(XPathNavigator other)
    {
      var navigator = other as RegistryNavigator;
      if (navigator == null) return false;
      // The path is copied for the same reason as in Clone.
      myPath = navigator.myPath == null ? null : new List<string>(navigator.myPath);
      myAttribute = navigator.myAttribute;
      return true;
    }

    public override bool MoveToFirstAttribute()
    {
      // Only elements have attributes; the document root and an attribute have none.
      if (myPath == null || myAttribute != null) return false;
      var names = GetValueNames(myPath);
      if (names.Length == 0) return false;
      myAttribute = names[0];
      return true;
    }

    public override bool MoveToNextAttribute()
    {
      if (myPath == null || myAttribute == null) return false;
      var names = GetValueNames(myPath);
      // The current attribute is found again by name. A value deleted since the last move gives
      // -1, and the move fails.
      var index = Array.IndexOf(names, myAttribute);
      if (index < 0 || index + 1 >= names.Length) return false;
      myAttribute = names[index + 1];
      return true;
    }

    /// <summary>
    /// All names are in the empty namespace, so no namespace nodes exist.
    /// </summary>
    public override bool MoveToFirstNamespace(XPathNamespaceScope namespaceScope)
    {
      return false;
    }

    public override bool MoveToNextNamespace(XPathNamespaceScope namespaceScope)
    {
      return false;
    }

    private bool MoveToSibling(int step)
    {
      // The document root, the "registry" element and attributes have no siblings.
      if (myPath == null || myAttribute != null || myPath.Count == 0) return false;
      var parent = myPath.Take(myPath.Count - 1).ToList();
      var siblings = GetChildren(parent);
      // Siblings are found by name in the parent's current list of children, e.g. step -1 from the
      // first child gives index -1 and fails.
      var index = Array.IndexOf(siblings, myPath[myPath.Count - 1]) + step;
      if (index < 0 || index >= siblings.Length) return false;
      // The last name is replaced in place; no clone holds this list.
      myPath[myPath.Count - 1] = siblings[index];
      return true;
    }

    public override bool MoveToNext()
    {
      return MoveToSibling(1);
    }

    public override bool MoveToPrevious()
    {
      return MoveToSibling(-1);
    }

    public override bool MoveToFirstChild()
    {
      if (myAttribute != null) return false;
      if (myPath == null)
      {
        // The only child of the document root is the "registry" element, whose path is empty.
        myPath = new List<string>();
        return true;
      }
      var children = GetChildren(myPath);
      if (children.Length == 0) return false;
      myPath.Add(children[0]);
      return true;
    }

    public override bool MoveToParent()
    {
      // The parent of an attribute is its element.
      if (myAttribute != null)
      {
        myAttribute = null;
        return true;
      }
      if (myPath == null) return false;
      // The parent of the "registry" element is the document root.
      if (myPath.Count == 0)
        myPath = null;
      else
        myPath.RemoveAt(myPath.Count - 1);
      return true;
    }

    public override bool MoveToId(string id)
    {
      return false;
    }

    public override XmlNameTable NameTable
    {
      get { return myNameTable; }
    }

    public override string LocalName
    {
      get
      {
        // Registry names may hold characters that XML names cannot, e.g. "My Key" becomes
        // "My_x0020_Key", so XPath name tests must use the encoded form.
        if (myAttribute != null) return myNameTable.Add(XmlConvert.EncodeLocalName(myAttribute));
        // The document root has an empty name.
        if (myPath == null) return "";
        return myNameTable.Add(myPath.Count == 0 ? RootName : XmlConvert.EncodeLocalName(myPath[myPath.Count - 1]));
      }
    }

    public override string Name
    {
      get { return LocalName; }
    }

    public override string NamespaceURI
    {
      get { return ""; }
    }

    public override string Prefix
    {
      get { return ""; }
    }

    public override string BaseURI
    {
      get { return ""; }
    }

    public override bool IsEmptyElement
    {
      // Asks the registry each time. Only subkeys count, so a key with values but no subkeys is
      // empty.
      get { return myPath != null && myAttribute == null && GetChildren(myPath).Length == 0; }
    }

    public override XPathNodeType NodeType
    {
      get
      {
        if (myPath == null) return XPathNodeType.Root;
        return myAttribute != null ? XPathNodeType.Attribute : XPathNodeType.Element;
      }
    }

    public override string Value
    {
      get
      {
        // The document root and the "registry" element have the value "".
        if (myPath == null || myPath.Count == 0) return "";
        try
        {
          using (var key = OpenKey(myPath))
          {
            // On an element the attribute is null, so "" reads the key's default value.
            var value = key == null ? null : key.GetValue(myAttribute ?? "");
            // Values that are not strings are formatted with the invariant culture, e.g. a DWORD
            // of 1 gives "1". A missing value gives "".
            return value == null ? "" : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
          }
        }
        catch (Exception e)
        {
          // An unreadable key shows as an empty value.
          Logger.LogExceptionSilently(e);
          return "";
        }
      }
    }
  }
}
