/*
 * Base class for a tool window kind. It holds a descriptor, reactive Active, Visible and
 * ActiveInstance properties, and an empty-content property. It creates at most one top-level frame
 * through a frame factory, and that frame's Active and Visible flow into this class's properties
 * once it exists. Frame creation is queued on the dispatcher at construction when the factory
 * already requires a frame, or later when the factory's FrameRequired signal carries this
 * descriptor's id. Show and Close create the frame on the spot if it is still missing. Subclasses
 * handle instances and lay out frame content in AdjustToplevelFrameContent, which reruns when the
 * empty content changes.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows.Controls;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.Components.Fonts;
using JetBrains.UI.Components.Theming;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Icons;
using Panel = System.Windows.Forms.Panel;

namespace JetBrains.UI.ToolWindowManagement
{
  public abstract class ToolWindowClass
  {
    [NotNull] protected readonly ToolWindowDescriptor myDescriptor;
    private readonly IThreading myThreading;
    protected readonly Lifetime myLifetime;
    protected readonly TopLevelToolWindowFrameFactory ToolWindowFrameFactory;

    /// <summary>
    /// Stays null until EnsureFrame runs, so Frame can return null and DumpState prints "(null)".
    /// </summary>
    protected TopLevelToolWindowFrameBase myToplevelFrame;
    [NotNull] protected readonly IProperty<ToolWindowContent> myEmptyContent;

    [NotNull] protected readonly IProperty<bool> myActive;
    [NotNull] protected readonly IProperty<bool> myVisible;
    [NotNull] protected readonly IProperty<ToolWindowInstance> myActiveInstance;
    [NotNull] protected readonly ISignal<QueryCloseInstancesArgs> myQueryCloseInstances;
    [NotNull] protected readonly IColorThemeManager myThemeManager;

    /// <summary>
    /// Registers new instance of the tool window.
    /// </summary>
    /// <param name="lifetime">
    /// Instance lifetime. When it is terminating, window is automatically removed from the tool windows bar.
    /// </param>
    /// <param name="title">Visible title of the tool window.</param>
    /// <param name="icon">Visible icon of the tool window.</param>
    /// <param name="contentFactory">Window</param>
    public abstract ToolWindowInstance RegisterInstance(Lifetime lifetime, string title,
      IProperty<IconId> icon,
      Func<Lifetime, ToolWindowInstance, EitherControl> contentFactory);

    public abstract ToolWindowInstance[] Instances { get; }

    protected abstract void AdjustToplevelFrameContent();

    internal abstract void CloseInstance(ToolWindowInstance instance);

    internal abstract void ShowInstance(ToolWindowInstance instance, bool activate);

    internal abstract void EnsureControlCreated(ToolWindowInstance toolWindowInstance);

    [JetBrains.Annotations.NotNull] protected readonly FontsManager myFontsManager;


    /// <param name="lifetime">Descriptor lifetime</param>
    protected ToolWindowClass(Lifetime lifetime, TopLevelToolWindowFrameFactory toolWindowFrameFactory,
      ToolWindowDescriptor descriptor, [JetBrains.Annotations.NotNull] IThreading threading,
      [JetBrains.Annotations.NotNull] IColorThemeManager themeManager, [JetBrains.Annotations.NotNull] FontsManager fontsManager)
    {
      myLifetime = lifetime;
      ToolWindowFrameFactory = toolWindowFrameFactory;
      myDescriptor = descriptor;
      myThreading = threading;
      myThemeManager = themeManager;
      myFontsManager = fontsManager;

      // Each signal and property name is the descriptor's string id plus a suffix, so an id "X"
      // gives names such as "X::QueryCloseInstances" and "X::Active".
      myQueryCloseInstances = new Signal<QueryCloseInstancesArgs>(lifetime, descriptor.Id.StringId + "::QueryCloseInstances");

      myActive = new Property<bool>(myLifetime, descriptor.Id.StringId + "::Active");
      myVisible = new Property<bool>(myLifetime, descriptor.Id.StringId + "::Visible");
      myActiveInstance = new Property<ToolWindowInstance>(lifetime, descriptor.Id.StringId + "::ActiveInstance");

      // The default content is set before the subscription below, so later replacements, such as
      // those from RegisterEmptyContent, rerun AdjustToplevelFrameContent.
      myEmptyContent = new Property<ToolWindowContent>(myLifetime, descriptor.Id.StringId + "::EmptyContent") {Value = CreateDefaultEmptyContent()};
      myEmptyContent.Change.Advise(lifetime, AdjustToplevelFrameContent);

      // When the dispatcher prohibits async behavior, nothing is queued here, and the frame
      // appears only once Show or Close calls EnsureFrame.
      if (!threading.Dispatcher.IsAsyncBehaviorProhibited)
      {
        if (ToolWindowFrameFactory.IsFrameRequired(myDescriptor))
        {
          threading.Queue(lifetime, "EnsureFrame", EnsureFrame);
        }

        ToolWindowFrameFactory.FrameRequired.Advise(myLifetime,
                                                    id =>
                                                      {
                                                        // The factory signal carries ids of any descriptor,
                                                        // so only this descriptor's id queues frame
                                                        // creation; repeated requests do nothing extra
                                                        // because EnsureFrame checks for an existing frame.
                                                        if (myDescriptor.Id == id) threading.Queue(lifetime, "EnsureFrame", EnsureFrame);
                                                      });
      }
    }

    private ToolWindowContent CreateDefaultEmptyContent()
    {
      return new ToolWindowContent(myLifetime,
        (lt, frame) =>
          {
            // The live color follows theme changes for lifetime lt, and each new non-null value
            // repaints the panel background, so the placeholder keeps matching the tool window
            // background.
            var themedColor = myThemeManager.CreateLiveColor(lt, ThemeColor.ToolWindowBackground);
            var panel = new Panel {BackColor = themedColor.Value.GDIColor};
            themedColor.Change.Advise_NewNotNull(lt, x => panel.BackColor = x.New.GDIColor);
            return panel;
          }) {Title = {Value = myDescriptor.Text}};
    }

    /// <summary>
    /// Ensures toplevel frame is created.
    /// </summary>
    protected void EnsureFrame()
    {
      // This null check makes EnsureFrame idempotent, so the frame, and the flows set up below,
      // are created once per class.
      if (myToplevelFrame == null)
      {
        myToplevelFrame = ToolWindowFrameFactory.CreateTopLevelFrame(myLifetime, myDescriptor);

        // Active and Visible keep their initial values until this point, because only the frame
        // drives them.
        myToplevelFrame.Active.FlowInto(myLifetime, myActive);
        myToplevelFrame.Visible.FlowInto(myLifetime, myVisible);

        // Pushes the current content into the newly created frame at once, rather than waiting for
        // the next empty-content change.
        AdjustToplevelFrameContent();
      }
    }

    /// <summary>
    /// Shows toplevel window by the toolwindow identifier.
    /// </summary>
    public void Show(bool activate = true)
    {
      EnsureFrame();
      myToplevelFrame.Show(activate);
    }

    public void Close()
    {
      EnsureFrame();
      myToplevelFrame.Close();
    }

    /// <summary>
    /// Nests the frame's own dump one indent level under the line naming the frame's runtime type.
    /// </summary>
    public virtual void DumpState(IndentedTextWriter tw)
    {
      if (myToplevelFrame == null)
      {
        tw.WriteLine("Frame: (null)");
      }
      else
      {
        tw.WriteLine("Frame: {0}", myToplevelFrame.GetType().Name);
        tw.Indent++;
        myToplevelFrame.DumpState(tw);
        tw.Indent--;
      }
    }

    public ToolWindowDescriptor Descriptor
    {
      get { return myDescriptor; }
    }

    protected void QueueAdjustToplevelFrameContent()
    {
      // When async behavior is prohibited, the adjustment is skipped rather than run inline.
      if (myThreading.Dispatcher.IsAsyncBehaviorProhibited)
        return;

      myThreading.Queue(myLifetime, myDescriptor.Id.StringId + "::AdjustToplevelFrameContent",
        AdjustToplevelFrameContent);
    }

    public void RegisterEmptyContent(Lifetime lifetime, Func<Lifetime, EitherControl> emptyContentFactory)
    {
      // The content lives only while both the caller's lifetime and this class's lifetime are
      // alive.
      var intersectLifetime = Lifetimes.CreateIntersection2(lifetime, myLifetime);

      var content = new ToolWindowContent(intersectLifetime.Lifetime,
        (lt, frame) => UsingThemedFont(lt, emptyContentFactory(lt), myFontsManager));
      content.Title.Value = myDescriptor.Text;

      // The value is set against the caller's lifetime, so the registration is tied to that
      // lifetime.
      myEmptyContent.SetValue(lifetime, content);
    }

    /// <summary>
    /// Wraps content so it picks up the dialog font and follows font changes for the lifetime. A
    /// WPF element goes into a ContentControl, and a WinForms control goes into a Panel that fills
    /// its parent.
    /// </summary>
    protected static EitherControl UsingThemedFont(Lifetime lifetime, EitherControl eitherControl, FontsManager fontsManager)
    {
      if (eitherControl.IsAvalon)
      {
        var contentControl = new ContentControl();
        fontsManager.DialogFont.ForEachValue_NotNull(lifetime, (lifetime1, font) => font.ApplyTo(contentControl));
        contentControl.Content = eitherControl.Element;
        return new EitherControl(contentControl);
      }
      else
      {
        var panel = new Panel();
        panel.Dock = DockStyle.Fill;
        // Zero margin and padding, together with Fill docking on both the panel and the control,
        // let the wrapped control take the full frame area.
        panel.Margin = panel.Padding = new Padding(0);
        fontsManager.DialogFont.ForEachValue_NotNull(lifetime, (lifetime1, font) => panel.Font = font.SystemDrawingFont);
        var control = eitherControl.Control;
        control.Dock = DockStyle.Fill;
        // The original control becomes a child of the panel, and the panel is returned in its
        // place.
        panel.Controls.Add(control);
        return panel;
      }
    }

    #region ReSharper disable InconsistentNaming

    [CanBeNull]
    public TopLevelToolWindowFrameBase Frame
    {
      get { return myToplevelFrame; }
    }

    // updates only with toplevel window presence
    public IProperty<bool> Active
    {
      get { return myActive; }
    }

    // updates only with toplevel window presence
    public IProperty<bool> Visible
    {
      get { return myVisible; }
    }

    /// <summary>
    /// Currently active instance.
    /// </summary>
    public IProperty<ToolWindowInstance> ActiveInstance
    {
      get { return myActiveInstance; }
    }

    public ISignal<QueryCloseInstancesArgs> QueryCloseInstances
    {
      get { return myQueryCloseInstances; }
    }

    #endregion
  }
}
