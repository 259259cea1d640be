using System;
using System.Collections.Generic;
using System.Text;

namespace JetBrains.UI
{
  /// <summary>
  /// A wrapper around a collection of dispositions, which keeps disposition last used.
  /// </summary>
  public class StickyDisposition
  {
    #region Private fields

    protected List<Anchoring2D> myDispositions;

    #endregion

    #region Construction

    /// <summary>
    /// Initialises a new instance of the <see cref="StickyDisposition"/> with a collection of dispositions.
    /// </summary>
    /// <param name="dispositions">The collection of anchors to use.</param>
    public StickyDisposition(ICollection<Anchoring2D> dispositions)
    {
      if (dispositions == null)
        throw new ArgumentNullException("dispositions");

      // Assigning through the property copies the collection, so later changes made by the caller
      // do not affect the order kept here.
      Dispositions = dispositions;
    }

    /// <summary>
    /// Initialises the <see cref="StickyDisposition"/> class with the default dispositions.
    /// </summary>
    public StickyDisposition()
      : this(Anchoring2D.AnchorBottomOrTop)
    {
    }

    #endregion

    #region Public properties

    /// <summary>
    /// Gets or sets the collection of dispositions.
    /// </summary>
    /// <exception cref="ArgumentNullException">When the value is null.</exception>
    public ICollection<Anchoring2D> Dispositions
    {
      // A read-only view is returned, so callers can change the order only through Promote.
      get { return myDispositions.AsReadOnly (); }
      set
      {
        if (value == null)
          throw new ArgumentNullException("value");

        myDispositions = new List<Anchoring2D>(value);
      }
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Moves the given disposition to the front of the list (it becomes the most prefferred disposition).
    /// </summary>
    /// <param name="disposition">The most preferred disposition</param>
    /// <exception cref="ArgumentException">When the <paramref name="disposition"/> is not contained in the list of <see cref="Dispositions"/>.</exception>
    public void Promote(Anchoring2D disposition)
    {
      // Equality is decided by the Anchoring2D value; if it occurs more than once, only the first
      // occurrence moves.
      int index = myDispositions.IndexOf(disposition);
      if (index < 0)
        throw new ArgumentException(string.Format("The disposition {0} cannot be promoted because it's not among the dispositions list {1}.", disposition, this));

      // Removing and then reinserting at the front keeps the relative order of the others, so the
      // last disposition used is tried first.
      myDispositions.RemoveAt(index);
      myDispositions.Insert(0, disposition);
    }

    /// <summary>
    /// Gets the string representation.
    /// </summary>
    /// <returns>The string representation of the instance.</returns>
    public override string ToString()
    {
      StringBuilder sb = new StringBuilder();

      sb.Append(GetType().Name);
      sb.Append('{');

      // Comparing against the starting length puts separators only between entries; an empty list
      // prints just the name and braces.
      int offsetToInsertNextEntry = sb.Length;
      foreach (Anchoring2D disposition in myDispositions)
      {
        if (sb.Length != offsetToInsertNextEntry)
          sb.Append(", ");

        sb.Append(disposition.ToString());
      }

      sb.Append('}');
      return sb.ToString();
    }

    #endregion
  }
}
