/*
 * Adds an extension method that rejects a null DTE and returns its command bars cast to the Office
 * CommandBars interface.
 */
namespace JetBrains.VsIntegration.Extension 
{
  using JetBrains.Annotations;
  using Microsoft.VisualStudio.CommandBars;

  public static class DteEx 
  {
    [NotNull]
    public static CommandBars CommandBars([NotNull] this EnvDTE.DTE dte) 
    {
      if (dte == null) throw new System.ArgumentNullException("dte");
      return (CommandBars)dte.CommandBars;
    }
  }
}
