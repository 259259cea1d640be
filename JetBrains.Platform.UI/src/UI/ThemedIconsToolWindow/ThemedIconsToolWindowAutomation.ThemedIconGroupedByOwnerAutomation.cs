/*
 * Holds one owner group for the grouped tree view. It keeps the raw owner name, its formatted
 * header text, and a live list of the group's icon rows tied to the given lifetime definition. The
 * initial rows are copied and sorted by icon id, which is the same order that later binary-search
 * inserts keep.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.DataFlow;
using JetBrains.UI.RichText;
using JetBrains.UI.Wpf;

namespace JetBrains.UI.ThemedIconsToolWindow
{
  public partial class ThemedIconsToolWindowAutomation
  {
    public class ThemedIconGroupedByOwnerAutomation : AAutomation
    {
      public readonly LifetimeDefinition LifetimeDefinition;
      public readonly string OwnerName;
      public readonly RichText.RichText GroupNameInUi;
      public readonly IListEvents<ThemedIconRowAutomation> IconsInGroup;

      public ThemedIconGroupedByOwnerAutomation(LifetimeDefinition def, string sOwnerName, IEnumerable<ThemedIconRowAutomation> initialitems)
      {
        LifetimeDefinition = def;

        OwnerName = sOwnerName;
        GroupNameInUi = FormatOwnerName(sOwnerName);

        var sorted = initialitems.ToList();
        sorted.Sort((a, b) => a.IconId.CompareTo(b.IconId));

        IconsInGroup = new ListEvents<ThemedIconRowAutomation>(def.Lifetime, "IconsInGroup", sorted, false);
      }
    }
  }
}
