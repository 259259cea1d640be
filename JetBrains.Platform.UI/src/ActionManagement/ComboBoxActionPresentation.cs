/*
 * Extends ActionPresentation with a list of combo box entries and the currently selected one, both
 * of which Clone copies.
 */
using System;
using JetBrains.Annotations;
using JetBrains.UI.Icons;
using JetBrains.Util;

namespace JetBrains.ActionManagement
{
  public class ComboBoxActionPresentation : ActionPresentation
  {
    /// <summary>
    /// Starts as a shared empty array rather than null.
    /// </summary>
    private string[] myComboBoxItems = EmptyArray<string>.Instance;

    public ComboBoxActionPresentation()
    {
    }

    public ComboBoxActionPresentation(string text) : base(text)
    {
    }

    public string[] ComboBoxItems
    {
      get { return myComboBoxItems; }
      set
      {
        myComboBoxItems = value;
      }
    }

    public string CurrentItem { get; set; }

    [NotNull]
    protected ComboBoxActionPresentation CopyTo([NotNull] ComboBoxActionPresentation presentation)
    {
      base.CopyTo(presentation);
      // Copies the array reference, so a clone and its source share the same items array.
      presentation.ComboBoxItems = ComboBoxItems;
      presentation.CurrentItem = CurrentItem;
      return presentation;
    }

    public override ActionPresentation Clone()
    {
      return CopyTo(new ComboBoxActionPresentation());
    }
  }
}
