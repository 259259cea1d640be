/*
 * These are helpers over the shell's components. VsActionManager narrows the action manager to its
 * Visual Studio implementation, and VsSelection fetches a component from the shell container.
 * VsShims wraps that container in a small struct whose methods fetch the running document table
 * and text manager event components.
 */
using System;
using JetBrains.Application;
using JetBrains.VsIntegration.ActionManagement;
using JetBrains.Annotations;
using JetBrains.VsIntegration.Interop.Events;
using JetBrains.Application.Components;
using JetBrains.ActionManagement;

namespace JetBrains.VsIntegration.Application
{
  public static class ShellComponentsEx
  {
    [NotNull]
    public static VsActionManager VsActionManager(
      [NotNull] this IActionManager actionman)
    {
      if (actionman == null) throw new ArgumentNullException("actionman");

      // This is a direct cast, so an action manager of any other type throws InvalidCastException
      // instead of returning null.
      return (VsActionManager)actionman;
    }
    
    [NotNull]
    public static VsSelection VsSelection([NotNull] this ShellComponents compo)
    {
      if (compo == null) throw new ArgumentNullException("compo");
      return compo.ComponentContainer.GetComponent<VsSelection>();
    }

    [NotNull]
    public static ShellComponentsVsShims VsShims(
      [NotNull] this ShellComponents compo)
    {
      if (compo == null) throw new ArgumentNullException("compo");
      return new ShellComponentsVsShims(compo.ComponentContainer);
    }
  }

  /// <summary>
  /// As a struct it can be default-constructed, which leaves myShell null. The Shell property
  /// guards against that case.
  /// </summary>
  public struct ShellComponentsVsShims
  {
    private readonly IComponentContainer myShell;

    public ShellComponentsVsShims(IComponentContainer shell)
    {
      myShell = shell;
    }

    [NotNull]
    public IComponentContainer Shell
    {
      get
      {
        // A null container, from default(ShellComponentsVsShims) or a null argument, is reported
        // here instead of failing later inside GetComponent.
        if (myShell == null)
          throw new InvalidOperationException(
            string.Format("The Shell has been lost."));

        return myShell;
      }
    }

    [NotNull]
    public VsRunningDocumentTableEvents VsRunningDocumentTableEvents()
    {
      return Shell.GetComponent<VsRunningDocumentTableEvents>();
    }

    [NotNull]
    public VsTextManagerEvents VsTextManagerEvents()
    {
      return Shell.GetComponent<VsTextManagerEvents>();
    }
  }
}
