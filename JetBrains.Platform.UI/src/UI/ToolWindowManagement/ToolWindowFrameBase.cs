/*
 * Supplies the shared state of a tool window frame: its content, title, icon, visibility, activity
 * and current control. Setting a content makes its title and icon flow into the frame and opens a
 * new control lifetime, which ends when that content is replaced. The control is created lazily,
 * once the frame is visible and both a content and a live control lifetime exist. Subclasses
 * define Show and Close.
 */
using System.CodeDom.Compiler;
using JetBrains.DataFlow;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Icons;
using JetBrains.UI.WindowManagement;
using JetBrains.Threading;

namespace JetBrains.UI.ToolWindowManagement
{
  public abstract class ToolWindowFrameBase
  {
    protected readonly Lifetime myLifetime;
    protected readonly IThreading myLocks;
    protected readonly IProperty<ToolWindowContent> myContent;
    /// <summary>
    /// Issues one control lifetime per content; myControlLifetime holds the live one, or null
    /// between contents.
    /// </summary>
    protected readonly SequentialLifetimes myControlLifetimeSeq;
    protected Lifetime myControlLifetime;
    protected readonly IProperty<EitherControl> myCurrentControl;
    protected readonly WindowFrame myWindowFrame;
    protected readonly IProperty<string> myTitle;
    protected readonly Property<IconId> myIcon;

    protected ToolWindowFrameBase(Lifetime lifetime, IThreading locks)
    {
      myLifetime = lifetime;
      myLocks = locks;
      myContent = new Property<ToolWindowContent>(lifetime, GetType().Name + "::Content");
      myTitle = new Property<string>(lifetime, GetType().Name + "::Title");
      myIcon = new Property<IconId>(lifetime, GetType().Name + "::Icon");
      myVisible = new Property<bool>(lifetime, GetType().Name + "::Visible");
      myActive = new Property<bool>(lifetime, GetType().Name + "::Active");
      myCurrentControl = new Property<EitherControl>(lifetime, GetType().Name + "::CurrentControl");
      myControlLifetimeSeq = new SequentialLifetimes(lifetime);
      myWindowFrame = new WindowFrame();

      // Frame switch requests are queued to Show only when the dispatcher allows async work;
      // otherwise they are not subscribed to at all.
      if (!myLocks.Dispatcher.IsAsyncBehaviorProhibited)
      {
        myWindowFrame.SwitchToFrameRequested.Advise(myLifetime,
                                                    () => myLocks.Queue(myLifetime, "SwitchToFrameRequested",
                                                                        () => Show()));
      }

      myContent.ForEachValue_NotNull(myLifetime,
                                     (lt, content) =>
                                       {
                                         content.Title.FlowInto(lt, myTitle);
                                         content.Icon.FlowInto(lt, myIcon);
                                         // The bracket keeps myControlLifetime pointing at this
                                         // lifetime while it is alive and resets the field to null
                                         // when it ends.
                                         myControlLifetimeSeq.Next(controlLifetime => 
                                           controlLifetime.AddBracket(() => myControlLifetime = controlLifetime,
                                                                      () => myControlLifetime = null));
                                         // When the content is replaced or cleared, its control
                                         // lifetime ends, and so does the control value set under
                                         // it.
                                         lt.AddAction(() => myControlLifetimeSeq.TerminateCurrent());

                                         // Visible does not change when the content is swapped, so
                                         // a frame that is already visible creates the new
                                         // content's control here.
                                         if (myVisible.Value)
                                           EnsureControlCreated();
                                       });

      // Becoming visible triggers control creation for the current content.
      myVisible.WhenTrue(lifetime, _ => EnsureControlCreated());
    }

    private readonly IProperty<bool> myVisible;
    public IProperty<bool> Visible
    {
      get { return myVisible; }
    }

    private readonly IProperty<bool> myActive;
    public IProperty<bool> Active
    {
      get { return myActive; }
    }

    public IProperty<ToolWindowContent> Content
    {
      get { return myContent; }
    }

    public void EnsureControlCreated()
    {
      // Does nothing if a control already exists, or if the content or the control lifetime is
      // missing. The new control is stored under the control lifetime, so it clears when that
      // lifetime ends.
      if (myCurrentControl.Value == null)
      {
        ToolWindowContent content = myContent.Value;
        if (content != null && myControlLifetime != null)
        {
          content.CreateControl(myControlLifetime, this);
          myCurrentControl.SetValue(myControlLifetime, content.Control.Value);
        }
      }
    }

    public WindowFrame WindowFrame
    {
      get { return myWindowFrame; }
    }

    public abstract void Show(bool activate = true);
    public abstract void Close();

    public virtual void DumpState(IndentedTextWriter tw)
    {
      tw.WriteLine("Visible: {0}", Visible.Value);
      tw.WriteLine("Active: {0}", Active.Value);
      tw.WriteLine("Title: {0}", myTitle.Value);
      tw.WriteLine("CurrentControl: {0}", myCurrentControl.Value);
    }
  }
}
