/*
 * Declares the single-instance themed-icons tool window and registers its content. The
 * descriptor's settings come from its attribute; the nested shell component runs at startup, looks
 * up this descriptor's window class in the tool window manager and registers a factory that builds
 * a ThemedIconsToolWindowAutomation from the component container for each content lifetime,
 * wrapping it as a control.
 */
using JetBrains.Application;
using JetBrains.UI.ToolWindowManagement;
using JetBrains.UI.Resources;
using static JetBrains.UI.Resources.CommonThemedIcons;
using JetBrains.Application.Components;
using JetBrains.DataFlow;
using JetBrains.UI.CrossFramework;

namespace JetBrains.UI.ThemedIconsToolWindow
{
  [ToolWindowDescriptor(
    ProductNeutralId = "ThemedIcons",
    Text = "ThemedIcons",
    VisibilityPersistenceScope = ToolWindowVisibilityPersistenceScope.Global,
    Type = ToolWindowType.SingleInstance,
    Icon = typeof(Success))]
  public class ThemedIconsToolWindow : ToolWindowDescriptor
  {
    public ThemedIconsToolWindow(IApplicationDescriptor applicationDescriptor)
      : base(applicationDescriptor)
    {}

    [ShellComponent]
    public class RegisterInstance
    {
      /// <summary>
      /// The factory ignores its instance argument and depends only on the content lifetime and the
      /// container passed here.
      /// </summary>
      public RegisterInstance(Lifetime lifetime, ThemedIconsToolWindow wnd, ToolWindowManager toolman, IComponentContainer cont)
      {
        var toolWindowClass = toolman.Classes[wnd];
        toolWindowClass.RegisterInstance(lifetime, "ThemedIcons", null,
                                                (lifeContent, instance) =>
                                                                 {
                         return EitherControl.FromAutomation(
                            FactoryComponentContainer.CreateInstance<ThemedIconsToolWindowAutomation>(lifeContent, cont));
                                                                 });
      }
    }
  }
}
