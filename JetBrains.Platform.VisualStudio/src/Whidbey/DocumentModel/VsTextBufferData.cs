/*
 * Bundles a document cookie, a text buffer and a hierarchy item into one value with equality
 * across all three fields. The constructor rejects a null buffer or hierarchy item, so Equals and
 * GetHashCode call members on both without null checks.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using JetBrains.VsIntegration.ProjectModel;

namespace JetBrains.VsIntegration.Whidbey.DocumentModel
{
  public class VsTextBufferData : IEquatable<VsTextBufferData>
  {
    public readonly VSCOOKIE DocCookie;

    [NotNull] public readonly IVsTextBuffer TextBuffer;

    [NotNull] public readonly VsHierarchyItem VsHierarchyItem;


    public VsTextBufferData([NotNull] IVsTextBuffer textBuffer, [NotNull] VsHierarchyItem hitem, VSCOOKIE docCookie)
    {
      textBuffer.AssertNotNull();
      if (hitem == null) throw new ArgumentNullException("hitem");

      TextBuffer = textBuffer;
      VsHierarchyItem = hitem;
      DocCookie = docCookie;
    }


    /// <summary>
    /// The operators go through static object.Equals, so two nulls compare equal and one null
    /// compares unequal without a call on a null instance.
    /// </summary>
    public static bool operator ==(VsTextBufferData left, VsTextBufferData right)
    {
      return Equals(left, right);
    }

    public static bool operator !=(VsTextBufferData left, VsTextBufferData right)
    {
      return !Equals(left, right);
    }


    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      // Exact type match is required, so an instance of a derived type never equals a base
      // instance.
      if (obj.GetType() != typeof(VsTextBufferData)) return false;
      return Equals((VsTextBufferData)obj);
    }

    public override int GetHashCode()
    {
      // Folds the three field hashes in the same order that Equals compares them, multiplying by
      // 397 before each XOR.
      int result = DocCookie.GetHashCode();
      result = (result * 397) ^ TextBuffer.GetHashCode();
      result = (result * 397) ^ VsHierarchyItem.GetHashCode();
      return result;
    }

    public override string ToString()
    {
      // The buffer is shown by its hash code as eight hex digits.
      return string.Format("VsTextBufferData(DocCookie={0}, TextBuffer={1:X8}, VsHierarchyItem={2}", DocCookie, TextBuffer.GetHashCode(), VsHierarchyItem);
    }


    public bool Equals(VsTextBufferData other)
    {
      if (ReferenceEquals(null, other)) return false;
      if (ReferenceEquals(this, other)) return true;
      // The buffer and hierarchy item use object.Equals, so their own equality overrides decide.
      return other.DocCookie.Equals(DocCookie) && Equals(other.TextBuffer, TextBuffer) && Equals(other.VsHierarchyItem, VsHierarchyItem);
    }
  }
}
