/*
 * Merges every undo unit added during a span of work into one named undo step. The constructor
 * records the newest unit on the OLE undo manager as a marker. Dispose rebuilds the stack: units
 * up to and including the marker stay as they were, and all later ones are wrapped in a single
 * UndoUnit carrying the change name. Both steps run outside any command scope through the command
 * processor. An instance is meant to be created before the edits and disposed after them.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.CommandProcessing;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.VsIntegration.UndoManager;
using Microsoft.VisualStudio.OLE.Interop;

namespace JetBrains.VSIntegration.DocumentModel
{
  public class GroupingChangeUnit : IDisposable
  {
    [NotNull] private readonly string myChangeName;
    private readonly IOleUndoManager myOleUndoManager;
    [CanBeNull] private IOleUndoUnit myMarkerUnit;
    private readonly ICommandProcessor myCommandProcessor;

    public GroupingChangeUnit([NotNull] IOleUndoManager undoManager, [NotNull] string changeName, ICommandProcessor commandProcessor)
    {
      if (undoManager == null) throw new ArgumentNullException("undoManager");
      if (changeName == null) throw new ArgumentNullException("changeName");

      myChangeName = changeName;
      myCommandProcessor = commandProcessor;
      myOleUndoManager = undoManager;

      // The last unit enumerated becomes the marker; an empty undo stack leaves it null.
      myCommandProcessor.ExecuteOutsideCommandScope(EternalLifetime.Instance, () => myMarkerUnit = CollectionUtil.GetLast(UndoUnitUtil.EnumerateUndoUnits(myOleUndoManager)));
    }

    public void Dispose()
    {
      myCommandProcessor.ExecuteOutsideCommandScope(
          EternalLifetime.Instance, () =>
                                      {
                                        var undoUnitsToStay = new List<IOleUndoUnit>();
                                        var undoUnitsToGroup = new List<IOleUndoUnit>();
                                        // A null marker means the stack was empty at construction,
                                        // so every unit now present is grouped.
                                        bool markerUnitWasFound = myMarkerUnit == null;
                                        foreach (var undoUnit in UndoUnitUtil.EnumerateUndoUnits(myOleUndoManager))
                                        {
                                          if (markerUnitWasFound)
                                            undoUnitsToGroup.Add(undoUnit);
                                          else
                                          {
                                            // Matched by reference; the marker itself is kept, not
                                            // grouped.
                                            if (undoUnit == myMarkerUnit)
                                              markerUnitWasFound = true;
                                            undoUnitsToStay.Add(undoUnit);
                                          }
                                        }

                                        // If the marker is no longer on the stack, nothing is
                                        // regrouped and the stack is left as it is.
                                        if (!markerUnitWasFound) return;

                                        // A null argument discards the whole undo stack, which is
                                        // then rebuilt from the two lists. For example, with A and
                                        // B at construction and C and D added later, the result is
                                        // A, B, then one unit holding C and D.
                                        myOleUndoManager.DiscardFrom(null);

                                        foreach (var undoUnit in undoUnitsToStay)
                                        {
                                          myOleUndoManager.Add(undoUnit);
                                        }

                                        // When no units were added after the marker, no empty
                                        // group is added.
                                        if (undoUnitsToGroup.Count > 0)
                                          myOleUndoManager.Add(new UndoUnit(myChangeName, undoUnitsToGroup));
                                      });
    }

    /// <summary>
    /// Units are pushed in enumeration order, so Do pops and runs the last one first. Do empties
    /// the stack, so a second call does nothing.
    /// </summary>
    private class UndoUnit : UndoUnitBase
    {
      [NotNull]
      private readonly string myName;

      [NotNull]
      private readonly Stack<IOleUndoUnit> myUndoUnits = new Stack<IOleUndoUnit>();

      public UndoUnit([NotNull] string name, [NotNull] IEnumerable<IOleUndoUnit> undoUnits)
      {
        if (name == null) throw new ArgumentNullException("name");
        if (undoUnits == null) throw new ArgumentNullException("undoUnits");
        myName = name;
        foreach (IOleUndoUnit some in undoUnits) myUndoUnits.Push(some);
      }

      public override void Do(IOleUndoManager pUndoManager)
      {
        while (myUndoUnits.Count > 0)
        {
          IOleUndoUnit someUnit = myUndoUnits.Pop();
          someUnit.Do(pUndoManager);
        }
      }

      /// <summary>
      /// Returned to the undo manager through GetDescription.
      /// </summary>
      protected override string Description
      {
        get { return myName; }
      }
    }
  }
}
