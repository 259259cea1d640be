
/*
 * Priority constants for typing handlers. The values span from int.MinValue for skipping handlers
 * up to int.MaxValue for final handlers.
 */
namespace JetBrains.TextControl
{
  public static class TypingHandlerPriority
  {
    public const int READONLY_BEFORE_AFTER_TYPING_HANDLERS = -10000;
    public const int MODIFYING_BEFORE_AFTER_TYPING_HANDLERS = -1000;
    public const int FINAL_TYPING_HANDLERS = int.MaxValue;
    public const int SKIPPING_TYPING_HANDLERS = int.MinValue;
  }
}
