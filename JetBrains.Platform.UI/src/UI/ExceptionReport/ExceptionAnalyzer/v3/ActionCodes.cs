/*
 * Defines integer result codes for an exception report, with -1 for an error and non-negative
 * values for outcomes, plus a one-member ActionType enum.
 */
namespace JetBrains.UI.ExceptionReport.ExceptionAnalyzer.v3
{
  public static class ActionCodes
  {
    public const int NewException = 0;
    public const int MatchedExistingException = 1;
    public const int CommentedException = 2;
    public const int ChangedStorage = 3;
    public const int Error = -1;
  }

  public enum ActionType
  {
    Submit
  }
}
