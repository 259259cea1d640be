/*
 * Represents one open tool window and its observable state: title, icon, visibility, activity,
 * closability and a close-request flag. All of this state lives for the instance's lifetime. The
 * instance also keeps a reference to the class that owns it. Show, Close and EnsureControlCreated
 * pass this instance to that class, so the class does the actual work. The instance only holds the
 * state. Each instance gets its own dummy WindowFrame.
 */
using System.CodeDom.Compiler;
using JetBrains.DataFlow;
using JetBrains.UI.Icons;
using JetBrains.UI.WindowManagement;

namespace JetBrains.UI.ToolWindowManagement
{
  public class ToolWindowInstance
  {
    readonly IProperty<string> myTitle;
    readonly IProperty<IconId> myIcon;
    readonly Lifetime myLifetime;
    readonly ToolWindowClass myClass;
    readonly WindowFrame myWindowFrame;
    readonly IProperty<bool> myQueryClose, myVisible, myActive, myCanClose;

    public ToolWindowInstance(Lifetime lifetime, string initialTitle, IProperty<IconId> icon, ToolWindowClass cls)
    {
      myTitle = new Property<string>(lifetime, "ToolWindowInstance::Title", initialTitle);
      // The icon starts with the source's current value; when no source is given, it stays null.
      myIcon = new Property<IconId>(lifetime, "ToolWindowInstance::Icon", icon == null ? null : icon.Value);
      myVisible = new Property<bool>(lifetime, "ToolWindowInstance::Visible", false);
      myActive = new Property<bool>(lifetime, "ToolWindowInstance::Active", false);
      // New instances may be closed by default, and no close request is pending.
      myCanClose = new Property<bool>(lifetime, "ToolWindowInstance::CanClose", true);
      myQueryClose = new Property<bool>(lifetime, "ToolWindowInstance::QueryClose", false);
      myLifetime = lifetime;
      myClass = cls;
      myWindowFrame = WindowFrame.CreateDummyFrame();
      // Keeps the icon following the source property until this instance's lifetime ends.
      if (icon != null)
        icon.FlowInto(lifetime, myIcon);
    }

    public IProperty<bool> QueryClose
    {
      get
      {
        return myQueryClose;
      }
    }

    public IProperty<string> Title
    {
      get
      {
        return myTitle;
      }
    }

    public IProperty<IconId> Icon
    {
      get
      {
        return myIcon;
      }
    }

    public IProperty<bool> Visible
    {
      get
      {
        return myVisible;
      }
    }

    public IProperty<bool> CanClose
    {
      get
      {
        return myCanClose;
      }
    }

    public IProperty<bool> Active
    {
      get
      {
        return myActive;
      }
    }

    public ToolWindowClass Class
    {
      get
      {
        return myClass;
      }
    }

    public WindowFrame WindowFrame
    {
      get
      {
        return myWindowFrame;
      }
    }

    /// <summary>
    /// ToolWindowClasses hooks this lifetime to clear its last-active record when the instance
    /// ends.
    /// </summary>
    public Lifetime Lifetime
    {
      get
      {
        return myLifetime;
      }
    }

    public void Show(bool activate = true)
    {
      myClass.ShowInstance(this, activate);
    }

    /// <summary>
    /// Tries to close the instance. Can prompt the user or deal with something else first.
    /// </summary>
    public void Close()
    {
      myClass.CloseInstance(this);
    }

    /// <summary>
    /// Returns this instance, so the call can be chained.
    /// </summary>
    public ToolWindowInstance EnsureControlCreated()
    {
      myClass.EnsureControlCreated(this);
      return this;
    }

    public void DumpState(IndentedTextWriter tw)
    {
      tw.WriteLine("Title: {0}", Title.Value);
      tw.WriteLine("Visible: {0}", Visible.Value);
      tw.WriteLine("Active: {0}", Active.Value);
    }
  }
}
