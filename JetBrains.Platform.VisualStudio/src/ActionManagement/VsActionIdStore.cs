using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using JetBrains.Util;
using JetBrains.Annotations;
using System.Windows.Markup;

namespace JetBrains.VsIntegration.ActionManagement
{
  /// <summary>
  /// One mapping from an action ID to a numeric command ID.
  /// </summary>
  public class VsActionIdEntry
  {
    /// <summary> Gets or sets an action ID, a stable identifier for an action. </summary>
    public string ActionId { get; set; }

    /// <summary> Gets or sets the VS command ID of the action, see http://msdn.microsoft.com/en-us/library/bb166441.aspx. </summary>
    public int VsId { get; set; }

    public override string ToString()
    {
      return "VsActionId(ActionID={0}, VsID={1:N0})".FormatEx(ActionId.QuoteIfNeeded(), VsId);
    }
  }


  /// <summary>
  /// ContentProperty lets XAML list entries directly as children of the store element.
  /// </summary>
  [ContentProperty("Entries")]
  [DefaultProperty("Entries")]
  public class VsActionIdStore
  {
    private int? myLastProposed;   // null if ProposeNextId() has never been called

    private readonly List<VsActionIdEntry> myEntries = new List<VsActionIdEntry>();


    /// <summary> Gets the mappings already generated. </summary>
    /// <see cref="TryGetVsId"/>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    public List<VsActionIdEntry> Entries
    {
      get { return myEntries; }
    }


    /// <summary> Checks that all entries have unique non-zero values, VS IDs are within range, and that no Action IDs are defined the same but in different case. </summary>
    public void AssertValid([NotNull] OnError onerror)
    {
      // Every problem goes to onerror, and checking goes on after each report unless the handler
      // throws, so one call can report several errors.
      if (onerror == null) throw new ArgumentNullException("onerror");
      var vsIds = new Dictionary<int, string>();    // VS ID -> Action ID
      var entryIndexForActionId = new Dictionary<string, int?>();
      var canonizedActionIds = new Dictionary<string, string>();

      for (int i = 0; i < Entries.Count; i++)
      {
        VsActionIdEntry entry = Entries[i];

        if (entry.ActionId == null)
          onerror.Handle(new InvalidOperationException("The entry #{0:N0} does not specify an Action ID.".FormatEx(i)));
        if (entry.VsId == 0)
          onerror.Handle(new InvalidOperationException("The entry #{0:N0} does not specify a VS ID, or has it set to zero.".FormatEx(i)));
        // Valid VS IDs are 1 through 32766.
        if (entry.VsId < 0 ||
            entry.VsId >= 32767)
          onerror.Handle(new InvalidOperationException("The entry #{0:N0} has a VS ID of {1:N0} which is out of the (0..10,000h) range.".FormatEx(i, entry.VsId)));

        // A null Action ID is checked as the empty string, so two entries without one are also
        // reported as duplicates.
        string actionId = entry.ActionId ?? "";
        int vsId = entry.VsId;

        {
          // VS IDs should be unique
          string existingActionId = vsIds.TryGetValue(vsId);
          // Only the first entry for a VS ID is recorded, and later entries are compared against
          // it.
          if (existingActionId != null)
            onerror.Handle(new InvalidOperationException("The Action IDs {0} and {1} are conflicting over the same VS ID {2:N0}.".FormatEx(
              existingActionId.QuoteIfNeeded(), actionId.QuoteIfNeeded(), vsId)));
          else
            vsIds.Add(vsId, actionId);
        }

        {
          // Action IDs should be unique
          int? existingEntryIndex = entryIndexForActionId.TryGetValue(actionId);
          if (existingEntryIndex.HasValue)
            onerror.Handle(new InvalidOperationException(
              "An entry with Action ID {0} is defined twice, at index {1:N0} and index {2:N0}.".FormatEx(
                actionId.QuoteIfNeeded(), existingEntryIndex.Value, i)));
          else
            entryIndexForActionId.Add(actionId, i);
        }

        {
          // Action IDs should not differ only by their case. That allows for one to overwrite another inadvertently (in Hive),
          // and would no doubt be confusing to the average VS user.
          var simpleCanon = actionId.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray();
          // The canonical form drops case and non-alphanumeric characters, so "Foo.Bar" and
          // "foobar" both become "foobar". Exact duplicates are also reported here.
          var simpleCanonString = new string(simpleCanon);
          string existingActionId = canonizedActionIds.TryGetValue(simpleCanonString);
          if (existingActionId != null)
            onerror.Handle(new InvalidOperationException(
              "The Action IDs {0} and {1} differ only by casing or non-alphanumeric characters. To avoid confusion and errors, this situation is disallowed.".FormatEx(
                actionId.QuoteIfNeeded(), existingActionId.QuoteIfNeeded())));
          else
            canonizedActionIds.Add(simpleCanonString, actionId);
        }
      }
    }


    /// <summary>
    /// The first call starts from the highest existing VS ID, or 0 when there are no entries. Later
    /// calls continue from the last proposal without rereading Entries, so with entries 5 and 12
    /// the calls return 13, then 14. The highest value returned is 32766, and every call after that
    /// throws.
    /// </summary>
    public int ProposeNextId()
    {
      if (!myLastProposed.HasValue)
        myLastProposed = Entries.Select(entry => entry.VsId).Concat(0).Max();

      if (myLastProposed.Value < 32767)
        myLastProposed = myLastProposed + 1;

      if (myLastProposed.Value >= 32767)
        throw new InvalidOperationException("Cannot proposed more action IDs because all of the number space has been used up.");

      return myLastProposed.Value;
    }


    /// <summary>
    /// Gets an existing mapping for the given Action ID if exists, null otherwise.
    /// </summary>
    public int? TryGetVsId([NotNull] string sActionId)
    {
      if (sActionId == null) throw new ArgumentNullException("sActionId");

      // The match is ordinal and case-sensitive, and the first matching entry wins.
      return Entries
        .Where(entry => entry.ActionId == sActionId)
        .Select(entry => new int?(entry.VsId))
        .FirstOrDefault();
    }
  }
}
