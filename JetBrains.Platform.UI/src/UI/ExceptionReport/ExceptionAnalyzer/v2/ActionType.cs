/*
 * Declares a single action kind, Submit, in the v2 exception analyzer namespace.
 */
namespace JetBrains.UI.ExceptionReport.ExceptionAnalyzer.v2
{
  public enum ActionType
  {
    Submit
  }
}
