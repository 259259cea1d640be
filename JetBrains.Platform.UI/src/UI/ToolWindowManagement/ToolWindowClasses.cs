/*
 * Turns each tool window descriptor into a live tool window class and tracks the most recently
 * active tool window instance across all classes. The constructor watches the descriptor
 * collection. The descriptor's Type picks a single-instance or tabbed class, which stays in
 * myClasses only for that descriptor's lifetime. Each class reports its instances to
 * SetLastActiveInstance in two cases: when its ActiveInstance changes, and when the class itself
 * becomes active. SetLastActiveInstance hooks each instance's lifetime once, so an ended instance
 * stops being reported as last active.
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.UI.Components.Theming;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.Icons;
using JetBrains.Util;

namespace JetBrains.UI.ToolWindowManagement
{
  public class ToolWindowClasses
  {
    readonly IProperty<ToolWindowInstance> myLastActiveInstance;
    readonly List<ToolWindowClass> myClasses = new List<ToolWindowClass>();
    /// <summary>
    /// Instances whose lifetime already carries the cleanup action; without it every reactivation
    /// would add another action.
    /// </summary>
    readonly HashSet<ToolWindowInstance> mySeenInstances = new HashSet<ToolWindowInstance>();

    public ToolWindowClasses(
      Lifetime lifetime, IViewable<ToolWindowDescriptor> descriptors, 
      TopLevelToolWindowFrameFactory topLevelToolWindowFrameFactory, IShellLocks threading, TabRenamePrompt tabRenamePrompt, IActionBarManager actionBarManager,
      IThemedIconManager themedIconManager, IColorThemeManager themeManager,
      FontsManager fontsManager)
    {
      myLastActiveInstance = new Property<ToolWindowInstance>(lifetime, "ToolWindowClasses::LastActiveInstance");

      descriptors.View(lifetime, (lt, descriptor) =>
        {
          ToolWindowClass cls = null;
          switch (descriptor.Type)
          {
            case ToolWindowType.SingleInstance:
              cls = new SingleInstanceToolWindowClass(lt, descriptor, topLevelToolWindowFrameFactory, threading, themeManager, fontsManager);
              break;
            case ToolWindowType.MultiInstance:
              cls = new TabbedToolWindowClass(lt, descriptor, topLevelToolWindowFrameFactory, threading, tabRenamePrompt, actionBarManager, themedIconManager, themeManager, fontsManager);
              break;
            default:
              Assertion.Fail("Unknown tool window type {0} in {1} descriptor", descriptor.Type, descriptor.GetType().FullName);
              break;
          }

          cls.ActiveInstance.ForEachValue_NotNull(lt, (valueLt, inst) => SetLastActiveInstance(inst));
          // Re-reports the class's current instance when the class regains activity, because
          // ActiveInstance keeps the same value then and the handler above would not fire.
          cls.Active.WhenTrue(lt, _ => {
            var inst = cls.ActiveInstance.Value;
            if (inst != null)
              SetLastActiveInstance(inst);
          });

          // The class is removed from the list when the descriptor's lifetime ends.
          myClasses.Add(lt, cls);
        });
    }

    private void SetLastActiveInstance(ToolWindowInstance inst)
    {
      myLastActiveInstance.Value = inst;

      if (!mySeenInstances.Contains(inst))
      {
        mySeenInstances.Add(inst);
        inst.Lifetime.AddAction(() =>
        {
          // Clears the property only if no other instance became last active in the meantime.
          if (myLastActiveInstance.Value == inst)
            myLastActiveInstance.Value = null;
          mySeenInstances.Remove(inst);
        });
      }
    }

    public ToolWindowClass[] Classes
    {
      get
      {
        // Returns a snapshot, so callers can iterate while descriptors come and go.
        return myClasses.ToArray();
      }
    }

    public ToolWindowClass this[ToolWindowDescriptor id]
    {
      get
      {
        // Throws if no class with this descriptor is registered.
        return myClasses.First(x => x.Descriptor == id);
      }
    }

    public IProperty<ToolWindowInstance> LastActiveInstance
    {
      get
      {
        return myLastActiveInstance;
      }
    }

    public void DumpState(IndentedTextWriter tw)
    {
      var instance = myLastActiveInstance.Value;
      tw.WriteLine("LastActiveInstance: {0}", instance == null ? "(null)" : instance.Title.Value);
      foreach (var cls in myClasses)
      {
        tw.WriteLine("ToolWindowClass: {0}", cls.Descriptor.Id.StringId);
        tw.Indent++;
        cls.DumpState(tw);
        tw.Indent--;
      }
    }
  }
}
