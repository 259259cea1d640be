/*
 * Base for WPF views that render an automation object into their single child. The constructor
 * registers a callback that, for each automation lifetime, sets Child to the subclass's rendering
 * or to a warning banner, and clears it when that lifetime ends. By default OnRenderView calls a
 * delegate handed to the second constructor.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.Avalon;
using JetBrains.UI.Controls;
using JetBrains.UI.Wpf;

using Decorator = System.Windows.Controls.Decorator;

namespace JetBrains.UI.Wpf
{
  public abstract class ViewControl<TAutomation> : Decorator, IView<TAutomation> where TAutomation : class, IAutomation
  {
    private readonly Func<Lifetime, TAutomation, System.Windows.UIElement> myFRenderView;

    protected ViewControl()
    {
      AvalonTemplates.WithAutomationObject<TAutomation, ViewControl<TAutomation>>(this, (lifetime, automation, view) =>
      {
        lifetime.AddBracket(() =>
        {
          // A missing automation and a null rendering both produce a banner instead of an empty
          // view, so a broken connection stays visible.
          view.Child = (automation != null) ? (OnRenderView(lifetime, automation) ?? (System.Windows.UIElement) AvalonTemplates.CreateBrokenViewCueBanner("The view refused to render a presentation for the connected automation object.")) 
                                            : AvalonTemplates.CreateBrokenViewCueBanner("The automation object is not connected to the view.");
        }, () =>
        {
          view.Child = null;
        });
      });
    }

    protected ViewControl([NotNull] Func<Lifetime, TAutomation, System.Windows.UIElement> FRenderView) : this()
    {
          myFRenderView = FRenderView;
    }

    protected virtual System.Windows.UIElement OnRenderView([NotNull] Lifetime lifetime, [NotNull] TAutomation automation)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (automation == null)
        throw new ArgumentNullException("automation");

      // Without a delegate this returns null, which the constructor's callback turns into the
      // "refused to render" banner.
      return myFRenderView != null
               ? myFRenderView(lifetime, automation)
               : null;
    }
  }
}
