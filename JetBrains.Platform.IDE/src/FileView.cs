/*
 * Names the views in which a file can be opened, from code to designer.
 */
namespace JetBrains.IDE
{
  public enum FileView
  {
    Code,
    Debugging,
    Designer,
    Primary,
    TextView,
    UserChooseView,
  }
}
