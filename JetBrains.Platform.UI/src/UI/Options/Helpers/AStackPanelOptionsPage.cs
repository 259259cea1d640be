/*
 * Options page that is itself a WinForms top-down flow panel, stacking child controls vertically
 * and scrolling when they overflow. Bindings are kept until OnOk copies each edited target value
 * to its source. They are disposed with an inner lifetime nested in the one passed in, which
 * Dispose terminates along with the control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.DataFlow;
using JetBrains.UI.CommonControls;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.CrossFramework;
using JetBrains.Util;

namespace JetBrains.UI.Options.Helpers
{
  public abstract class AStackPanelOptionsPage : SafeFlowLayoutPanel, IOptionsPage
  {
    private readonly LifetimeDefinition myDisposables;
    protected readonly FontsManager myFontsManager;
    private readonly string myPid;
    readonly List<IPropertyBinding> myBindingsSettings = new List<IPropertyBinding>();

    protected AStackPanelOptionsPage(Lifetime lifetime, FontsManager fontsManager, string pid)
    {
      // This nested lifetime ends when either the outer lifetime ends or this control's Dispose
      // terminates it.
      myDisposables = Lifetimes.Define(lifetime, "AStackPanelOptionsPage").EnsureEverTerminated_FreeThreaded("AStackPanelOptionsPage");
      myFontsManager = fontsManager;
      myPid = pid;

      FlowDirection = FlowDirection.TopDown;
      AutoSize = true;
      AutoSizeMode = AutoSizeMode.GrowAndShrink;
      WrapContents = false;
      Size = new Size(640, 480);
      Font = (Font) myFontsManager.DialogFont.Value;
      Dock = DockStyle.Fill;
      AutoScroll = true;
      // Adds 7 pixels on the left and 10 at the top to the existing padding rather than replacing
      // it.
      Padding += new Padding(7, 10, 0, 0);
    }

    public void Bind<TValue>(IProperty<TValue> source, IProperty<TValue> target)
    {
      Bind(new PropertyBinding<TValue, TValue>(myDisposables.Lifetime, source, target, DataFlowDirection.TargetToSource));
    }

    public void Bind(IPropertyBinding binding)
    {
      if (binding.Direction != DataFlowDirection.TargetToSource)
        throw new InvalidOperationException("Only one-way bindings are supported.");
      myBindingsSettings.Add(binding);
      // Each binding is disposed when myDisposables terminates, so no binding outlives the page.
      myDisposables.Lifetime.AddDispose(binding);
    }


    protected override void Dispose(bool disposing)
    {
      myDisposables.Terminate();
      base.Dispose(disposing);
    }

    public virtual bool OnOk()
    {
      foreach (var b in myBindingsSettings)
        b.CopyTargetToSource();
      return true;
    }

    public virtual bool ValidatePage()
    {
      return true;
    }


    public EitherControl Control
    {
      get
      {
        return (EitherControl)this;
      }
    }

    public string Id
    {
      get
      {
        return myPid;
      }
    }
  }
}
