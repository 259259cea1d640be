/*
 * Manages a tool window class that holds at most one live instance at a time. RegisterInstance
 * builds the instance and its content, links title, icon and active state, and a lifetime bracket
 * installs the instance in mySingleInstance, terminating whichever instance was there before. The
 * top-level frame shows that instance's content, or the empty content once the instance is gone,
 * and the frame's visibility and activity flow back into the instance. Show, close and
 * control-creation requests ignore which instance is named and act on the one frame.
 */
using System;
using System.CodeDom.Compiler;
using JetBrains.DataFlow;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.CrossFramework;
using JetBrains.Threading;
using JetBrains.UI.Components.Theming;
using JetBrains.Util;

namespace JetBrains.UI.ToolWindowManagement
{
  public class SingleInstanceToolWindowClass : ToolWindowClass
  {
    private readonly IThreading myThreading;
    private readonly FontsManager myFontsManager;

    /// <summary>
    /// Holds the current instance's lifetime definition, instance and content, and is null when
    /// none is registered. Only the brackets in RegisterInstance and the constructor's lifetime
    /// action change it.
    /// </summary>
    private ToolWindowInstanceInfo mySingleInstance;

    public SingleInstanceToolWindowClass(Lifetime lifetime, ToolWindowDescriptor descriptor,
                                         TopLevelToolWindowFrameFactory toolWindowFrameFactory,
                                         IThreading threading, IColorThemeManager themeManager,
                                         FontsManager fontsManager)
      : base(lifetime, toolWindowFrameFactory, descriptor, threading, themeManager, fontsManager)
    {
      myFontsManager = fontsManager;
      myThreading = threading;
      // When the class lifetime ends, the live instance's lifetime is terminated, so its content
      // and bindings are released along with the class.
      lifetime.AddAction(() =>
                           {
                             if (mySingleInstance != null)
                             {
                               mySingleInstance.LifetimeDefinition.Terminate();
                               mySingleInstance = null;
                             }
                           });
    }

    public override ToolWindowInstance[] Instances
    {
      get
      {
        // Yields either zero or one element.
        return mySingleInstance == null ? EmptyArray<ToolWindowInstance>.Instance : new[] {mySingleInstance.Instance};
      }
    }

    public override ToolWindowInstance RegisterInstance(Lifetime lifetime, string title, IProperty<Icons.IconId> icon,
                                                        Func<Lifetime, ToolWindowInstance, EitherControl> contentFactory)
    {
      // Every instance of this class uses the same lifetime id, built from the descriptor id.
      var toolWindowInstanceId = "TwInstanceOf:" + myDescriptor.Id.StringId;
      var lifetimeDefinition = Lifetimes.Define(lifetime, toolWindowInstanceId);
      var instanceLifetime = lifetimeDefinition.Lifetime;
      var instance = new ToolWindowInstance(instanceLifetime, title, icon, this);

      var content = new ToolWindowContent(instanceLifetime, (lt, frame) => 
        UsingThemedFont(lt, contentFactory(lt, instance), myFontsManager));

      // Example: with descriptor text "Find Results", the title "Usages" gives "Find Results -
      // Usages", and a null or empty title gives just "Find Results".
      instance.Title.FlowInto(instanceLifetime, content.Title,
                              instanceTitle => string.IsNullOrEmpty(instanceTitle)
                                                 ? myDescriptor.Text
                                                 : myDescriptor.Text + " - " + instanceTitle);
      instance.Icon.FlowInto(instanceLifetime, content.Icon);

      // While the instance is active, it is the class's active instance, for that span only.
      instance.Active.WhenTrue(instanceLifetime,
                               trueLt => myActiveInstance.SetValue(trueLt, instance));

      instanceLifetime.AddBracket(
        () =>
          {
            var previousInstance = mySingleInstance;
            // The field is replaced before the old lifetime is terminated. Terminating it runs the
            // old instance's closing bracket, which then finds the new instance in the field and
            // leaves it alone. In the reverse order, the old bracket would clear the field and
            // push empty content to the frame just before the new instance is stored.
            mySingleInstance = new ToolWindowInstanceInfo(lifetimeDefinition, instance, content);
            if (previousInstance != null)
              previousInstance.LifetimeDefinition.Terminate();
            QueueAdjustToplevelFrameContent();
          },
        () =>
          {
            // Only the current instance clears the field; an older, replaced instance leaves it
            // alone.
            if (mySingleInstance != null && mySingleInstance.Instance == instance)
            {
              mySingleInstance = null;
              // Called directly rather than queued like the opening side, so the frame drops this
              // content in the same step that the instance's lifetime ends.
              AdjustToplevelFrameContent();
            }
          });

      return instance;
    }

    protected override void AdjustToplevelFrameContent()
    {
      if (myToplevelFrame == null)
        return;

      // Shows the instance's content, or the class's empty content when no instance is registered.
      myToplevelFrame.Content.Value = mySingleInstance != null
                                        ? mySingleInstance.Content
                                        : myEmptyContent.Value;

      if (mySingleInstance != null)
      {
        // These bindings use the instance's lifetime, so they stop when that instance is replaced
        // or unregistered.
        myToplevelFrame.Visible.FlowInto(mySingleInstance.LifetimeDefinition.Lifetime,
                                         mySingleInstance.Instance.Visible);
        myToplevelFrame.Active.FlowInto(mySingleInstance.LifetimeDefinition.Lifetime,
                                        mySingleInstance.Instance.Active);
      }
    }

    internal override void CloseInstance(ToolWindowInstance instance)
    {
      // The instance argument is not used: closing any instance closes the single top-level frame,
      // if one exists.
      if (myToplevelFrame != null)
        myToplevelFrame.Close();
    }

    internal override void ShowInstance(ToolWindowInstance instance, bool activate)
    {
      // The instance argument is not used; the class's own frame is shown.
      Show(activate);
    }

    internal override void EnsureControlCreated(ToolWindowInstance toolWindowInstance)
    {
      // The frame is made to exist first because its EnsureControlCreated is called next.
      EnsureFrame();
      myToplevelFrame.EnsureControlCreated();
    }

    public override void DumpState(IndentedTextWriter tw)
    {
      base.DumpState(tw);
      if (mySingleInstance == null)
      {
        tw.WriteLine("SingleInstance: (null)");
      }
      else
      {
        tw.WriteLine("SingleInstance");
        tw.Indent++;
        mySingleInstance.Instance.DumpState(tw);
        tw.Indent--;
      }
    }


    /// <summary>
    /// Bundles the three objects that replacing or dropping an instance needs: the lifetime
    /// definition to terminate, the instance to compare, and the content to display.
    /// </summary>
    private class ToolWindowInstanceInfo
    {
      private readonly ToolWindowInstance myInstance;
      private readonly LifetimeDefinition myLifetimeDefinition;
      private readonly ToolWindowContent myToolWindowContent;

      public ToolWindowInstanceInfo(LifetimeDefinition lifetimeDefinition, ToolWindowInstance instance,
                                    ToolWindowContent toolWindowContent)
      {
        myLifetimeDefinition = lifetimeDefinition;
        myInstance = instance;
        myToolWindowContent = toolWindowContent;
      }

      public ToolWindowContent Content
      {
        get { return myToolWindowContent; }
      }

      public ToolWindowInstance Instance
      {
        get { return myInstance; }
      }

      public LifetimeDefinition LifetimeDefinition
      {
        get { return myLifetimeDefinition; }
      }
    }
  }
}
