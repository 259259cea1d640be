using System;
using JetBrains.Annotations;

namespace JetBrains.UI.ToolWindowManagement
{
  /// <summary>
  /// Immutable identifier; both parts are non-null and compared ordinally.
  /// </summary>
  public sealed class ToolWindowId
  {
    private readonly string myProductNeutralId;
    private readonly string myProductName;

    public ToolWindowId([NotNull] string productName, [NotNull] string productNeutralId)
    {
      if (productName == null) throw new ArgumentNullException("productName");
      if (productNeutralId == null) throw new ArgumentNullException("productNeutralId");

      myProductName = productName;
      myProductNeutralId = productNeutralId;
    }

    /// <summary>
    /// Full product name. Product name should consists of product name and edition name (e.g. "Hub Edition")
    /// </summary>
    [NotNull]
    public string ProductName
    {
      get { return myProductName; }
    }

    /// <summary>
    /// Product-neutral portion of tool window id
    /// It should be the same across toolwindows with the same semantic, e.g. "Build::Errors", "Debug::Breakpoints" 
    /// </summary>
    [NotNull]
    public string ProductNeutralId
    {
      get { return myProductNeutralId; }
    }

    [NotNull]
    public string StringId
    {
      // Joins both parts with "::"; for example "Product::Build::Errors".
      get { return ProductName + "::" + ProductNeutralId; }
    }

    public override string ToString()
    {
      return StringId;
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      
      var id = obj as ToolWindowId;
      if (id == null) return false;
      // Case-sensitive ordinal comparison, so ids differing only by case are different windows.
      return string.Equals(myProductName, id.myProductName, StringComparison.Ordinal) 
        && string.Equals(myProductNeutralId, id.myProductNeutralId, StringComparison.Ordinal);
    }

    public override int GetHashCode()
    {
      unchecked
      {
        // Uses the default string hash, which agrees with ordinal equality; unchecked lets the
        // multiply overflow without an exception.
        return (myProductName.GetHashCode()*397) ^ myProductNeutralId.GetHashCode();
      }
    }

    public static bool operator ==(ToolWindowId left, ToolWindowId right)
    {
      // The static Equals handles null on either side, so two null ids are equal.
      return Equals(left, right);
    }

    public static bool operator !=(ToolWindowId left, ToolWindowId right)
    {
      return !Equals(left, right);
    }
  }
}
