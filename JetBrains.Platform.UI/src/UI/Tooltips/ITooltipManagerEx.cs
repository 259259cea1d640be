/*
 * Extension overloads let callers show a tooltip on an ITooltipManager from a plain string,
 * RichText, RichTextBlock or a ready IWindowlessControl. Each overload checks its arguments and
 * wraps text with WindowlessControl.Create. They all end in the manager's five-argument Show,
 * passing TooltipManagerComponent.HideFlagsDefault. Only one overload sets its own timeout; every
 * other one uses TipControlView.DefaultTimeout. The PopupWindowContextSource overloads hand
 * contextsource.Create to the factory overload. That overload creates a LifetimeDefinition under
 * the eternal lifetime and asks the factory for a context bound to it.
 */
namespace JetBrains.UI.Tooltips
{
  using System;
  using System.Windows.Forms;
  using Annotations;
  using DataFlow;
  using JetBrains.CommonControls;
  using JetBrains.UI.PopupWindowManager;
  using JetBrains.UI.RichText;

  /// <summary>
  /// Overloads fall into three families by how the popup context is supplied: an explicit lifetime
  /// definition plus context, a factory that builds the context from a lifetime, or a
  /// PopupWindowContextSource.
  /// </summary>
  public static class ITooltipManagerEx
  {
    /// <summary>
    /// The caller owns lifetimeDefinition, so the tooltip lives only as long as that definition
    /// stays alive.
    /// </summary>
    [CanBeNull]
    public static IPopupWindow Show([NotNull] this ITooltipManager thіs, [NotNull] LifetimeDefinition lifetimeDefinition, [NotNull] string text, [NotNull] IPopupWindowContext context)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (lifetimeDefinition == null)
        throw new ArgumentNullException("lifetimeDefinition");
      if (text == null)
        throw new ArgumentNullException("text");
      if (context == null)
        throw new ArgumentNullException("context");

      // The result may be null because it comes straight from the manager's own Show, which is
      // marked CanBeNull.
      return thіs.Show(lifetimeDefinition, WindowlessControl.Create(text), context, TooltipManagerComponent.HideFlagsDefault, TipControlView.DefaultTimeout);
    }

    [CanBeNull]
    public static IPopupWindow Show([NotNull] this ITooltipManager thіs, [NotNull] LifetimeDefinition lifetimeDefinition, [NotNull] RichText text, [NotNull] IPopupWindowContext context)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (lifetimeDefinition == null)
        throw new ArgumentNullException("lifetimeDefinition");
      if (text == null)
        throw new ArgumentNullException("text");
      if (context == null)
        throw new ArgumentNullException("context");

      return thіs.Show(lifetimeDefinition, WindowlessControl.Create(text), context, TooltipManagerComponent.HideFlagsDefault, TipControlView.DefaultTimeout);
    }

    /// <summary>
    /// The only overload whose timeout the caller chooses; for example, TimeSpan.FromSeconds(3)
    /// replaces the 10-second default of TipControlView.
    /// </summary>
    [CanBeNull]
    public static IPopupWindow Show([NotNull] this ITooltipManager thіs, [NotNull] LifetimeDefinition lifetimeDefinition, [NotNull] RichTextBlock text, [NotNull] IPopupWindowContext context, TimeSpan timeout)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (lifetimeDefinition == null)
        throw new ArgumentNullException("lifetimeDefinition");
      if (text == null)
        throw new ArgumentNullException("text");
      if (context == null)
        throw new ArgumentNullException("context");

      return thіs.Show(lifetimeDefinition, WindowlessControl.Create(text), context, TooltipManagerComponent.HideFlagsDefault, timeout);
    }

    /// <summary>
    /// The painter is passed through unchanged, so a caller-built control keeps its own sizing and
    /// painting.
    /// </summary>
    [CanBeNull]
    public static IPopupWindow Show([NotNull] this ITooltipManager thіs, [NotNull] LifetimeDefinition lifetimeDefinition, [NotNull] IWindowlessControl painter, [NotNull] IPopupWindowContext context)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (lifetimeDefinition == null)
        throw new ArgumentNullException("lifetimeDefinition");
      if (painter == null)
        throw new ArgumentNullException("painter");
      if (context == null)
        throw new ArgumentNullException("context");

      return thіs.Show(lifetimeDefinition, painter, context, TooltipManagerComponent.HideFlagsDefault, TipControlView.DefaultTimeout);
    }

    /// <summary>
    /// With no lifetime given, the factory overload creates one, and the text is wrapped before
    /// that happens.
    /// </summary>
    [CanBeNull]
    public static IPopupWindow Show([NotNull] this ITooltipManager thіs, [NotNull] string text, [NotNull] Func<Lifetime, IPopupWindowContext> FGetContext)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (text == null)
        throw new ArgumentNullException("text");
      if (FGetContext == null)
        throw new ArgumentNullException("FGetContext");

      // Calls the IWindowlessControl factory overload directly as a static method, so the same
      // argument checks run a second time there.
      return Show(thіs, WindowlessControl.Create(text), FGetContext);
    }

    [CanBeNull]
    public static IPopupWindow Show([NotNull] this ITooltipManager thіs, [NotNull] RichText text, [NotNull] Func<Lifetime, IPopupWindowContext> FGetContext)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (text == null)
        throw new ArgumentNullException("text");
      if (FGetContext == null)
        throw new ArgumentNullException("FGetContext");

      return Show(thіs, WindowlessControl.Create(text), FGetContext);
    }

    [CanBeNull]
    public static IPopupWindow Show([NotNull] this ITooltipManager thіs, [NotNull] RichTextBlock text, [NotNull] Func<Lifetime, IPopupWindowContext> FGetContext)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (text == null)
        throw new ArgumentNullException("text");
      if (FGetContext == null)
        throw new ArgumentNullException("FGetContext");

      return Show(thіs, WindowlessControl.Create(text), FGetContext);
    }

    /// <summary>
    /// Every factory and context-source overload ends here. This is the one place where a lifetime
    /// is created for the caller.
    /// </summary>
    [CanBeNull]
    public static IPopupWindow Show([NotNull] this ITooltipManager thіs, [NotNull] IWindowlessControl painter, [NotNull] Func<Lifetime, IPopupWindowContext> FGetContext)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (painter == null)
        throw new ArgumentNullException("painter");
      if (FGetContext == null)
        throw new ArgumentNullException("FGetContext");

      // The definition is nested under the eternal lifetime, so nothing outside ends it. It is
      // handed to the manager, which decides when to terminate it.
      LifetimeDefinition lifetimeDefinition = Lifetimes.Define(EternalLifetime.Instance);
      // The factory runs before the tooltip exists, and the context it builds is tied to the
      // lifetime of the new tooltip.
      IPopupWindowContext context = FGetContext(lifetimeDefinition.Lifetime);

      // Hide flags and timeout are the same defaults used by the overloads that take an explicit
      // lifetime.
      return thіs.Show(lifetimeDefinition, painter, context, TooltipManagerComponent.HideFlagsDefault, TipControlView.DefaultTimeout);
    }

    [CanBeNull]
    public static IPopupWindow Show([NotNull] this ITooltipManager thіs, [NotNull] string text, [NotNull] PopupWindowContextSource contextsource)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (text == null)
        throw new ArgumentNullException("text");
      if (contextsource == null)
        throw new ArgumentNullException("contextsource");

      return Show(thіs, WindowlessControl.Create(text), contextsource);
    }

    [CanBeNull]
    public static IPopupWindow Show([NotNull] this ITooltipManager thіs, [NotNull] RichText text, [NotNull] PopupWindowContextSource contextsource)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (text == null)
        throw new ArgumentNullException("text");
      if (contextsource == null)
        throw new ArgumentNullException("contextsource");

      return Show(thіs, WindowlessControl.Create(text), contextsource);
    }

    [CanBeNull]
    public static IPopupWindow Show([NotNull] this ITooltipManager thіs, [NotNull] RichTextBlock text, [NotNull] PopupWindowContextSource contextsource)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (text == null)
        throw new ArgumentNullException("text");
      if (contextsource == null)
        throw new ArgumentNullException("contextsource");

      return Show(thіs, WindowlessControl.Create(text), contextsource);
    }

    /// <summary>
    /// Every context-source overload funnels here and reuses the factory path.
    /// </summary>
    [CanBeNull]
    public static IPopupWindow Show([NotNull] this ITooltipManager thіs, [NotNull] IWindowlessControl painter, [NotNull] PopupWindowContextSource contextsource)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (painter == null)
        throw new ArgumentNullException("painter");
      if (contextsource == null)
        throw new ArgumentNullException("contextsource");

      // The method group contextsource.Create acts as the Func<Lifetime, IPopupWindowContext>, so
      // the source builds its context with the lifetime created by the factory overload.
      return Show(thіs, painter, contextsource.Create);
    }
  }
}
