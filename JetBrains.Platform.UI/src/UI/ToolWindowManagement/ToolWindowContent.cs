/*
 * Holds a tool window's title, icon and control as observable properties, with the control built
 * on demand by a factory supplied at construction. CreateControl runs that factory for a given
 * frame and lifetime and publishes the result for that lifetime. DumpState writes the title and
 * the control's type.
 */
using System;
using System.CodeDom.Compiler;
using JetBrains.DataFlow;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Icons;

namespace JetBrains.UI.ToolWindowManagement
{
  public class ToolWindowContent
  {
    private readonly Func<Lifetime, ToolWindowFrameBase, EitherControl> myControlFactory;

    private readonly IProperty<IconId> myIcon;
    private readonly IProperty<string> myTitle;
    private readonly IProperty<EitherControl> myControl;

    public ToolWindowContent(Lifetime lifetime,
                             Func<Lifetime, ToolWindowFrameBase, EitherControl> controlFactory)
    {
      myControlFactory = controlFactory;
      myTitle = new Property<string>(lifetime, GetType().Name + "::Title");
      myIcon = new Property<IconId>(lifetime, GetType().Name + "::Image");
      myControl = new Property<EitherControl>(lifetime, GetType().Name + "::Control");
    }

    public IProperty<string> Title
    {
      get { return myTitle; }
    }

    public IProperty<IconId> Icon
    {
      get { return myIcon; }
    }

    public IProperty<EitherControl> Control
    {
      get { return myControl; }
    }

    public void CreateControl(Lifetime lifetime, ToolWindowFrameBase frame)
    {
      // The control value is set only for the given lifetime, so ending that lifetime drops the
      // control from this property.
      myControl.SetValue(lifetime, myControlFactory(lifetime, frame));
    }

    public void DumpState(IndentedTextWriter tw)
    {
      tw.WriteLine("Title: {0}", myTitle.Value);
      tw.Write("Control: ");
      var control = myControl.Value;
      if (control == null)
      {
        tw.WriteLine("(null)");
      }
      else if (control.IsWinForms)
      {
        // Only the runtime type is written, as the full class name of the WinForms control or the
        // WPF element.
        tw.WriteLine("{0}", control.Control.GetType().FullName);
      }
      else if (control.IsAvalon)
      {
        tw.WriteLine("{0}", control.Element.GetType().FullName);
      }
    }
  }
}
