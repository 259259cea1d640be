/*
 * Gives each editor command that the text control takes over the same numeric id as its member in
 * the SDK's standard 2000 set, through the Std2K alias, so the IDE's command ids compare equal to
 * these values. Most members carry a TextControlAction name, and the _EXT form of a move gives the
 * same name plus ".Selection". TYPECHAR and ECMD_CANCEL carry no action name.
 */
using Std2K = Microsoft.VisualStudio.VSConstants.VSStd2KCmdID;

namespace JetBrains.VsIntegration.TextControl
{
  /// <summary>
  /// The editor commands of the IDE's standard 2000 command set (ids as the SDK gives them) that the text
  /// control takes over, each marked with the text control action it runs (see <see cref="VsEditorCommands"/>).
  /// </summary>
  public enum VSStd2KCmdID
  {
    /// <summary>
    /// No action attribute here, so typed characters are not tied to any named text control action.
    /// </summary>
    TYPECHAR = Std2K.TYPECHAR,
    [TextControlAction("Backspace")] BACKSPACE = Std2K.BACKSPACE,
    [TextControlAction("Enter")] RETURN = Std2K.RETURN,
    [TextControlAction("Tab")] TAB = Std2K.TAB,
    [TextControlAction("Delete")] DELETE = Std2K.DELETE,
    [TextControlAction("Left")] LEFT = Std2K.LEFT,
    [TextControlAction("Left.Selection")] LEFT_EXT = Std2K.LEFT_EXT,
    [TextControlAction("Right")] RIGHT = Std2K.RIGHT,
    [TextControlAction("Right.Selection")] RIGHT_EXT = Std2K.RIGHT_EXT,
    [TextControlAction("Up")] UP = Std2K.UP,
    [TextControlAction("Up.Selection")] UP_EXT = Std2K.UP_EXT,
    [TextControlAction("Down")] DOWN = Std2K.DOWN,
    [TextControlAction("Down.Selection")] DOWN_EXT = Std2K.DOWN_EXT,
    /// <summary>
    /// HOME and END go to the document's start and end. The line's start and end are BOL and EOL
    /// below.
    /// </summary>
    [TextControlAction("DocumentHome")] HOME = Std2K.HOME,
    [TextControlAction("DocumentHome.Selection")] HOME_EXT = Std2K.HOME_EXT,
    [TextControlAction("DocumentEnd")] END = Std2K.END,
    [TextControlAction("DocumentEnd.Selection")] END_EXT = Std2K.END_EXT,
    [TextControlAction("Home")] BOL = Std2K.BOL,
    [TextControlAction("Home.Selection")] BOL_EXT = Std2K.BOL_EXT,
    [TextControlAction("End")] EOL = Std2K.EOL,
    [TextControlAction("End.Selection")] EOL_EXT = Std2K.EOL_EXT,
    [TextControlAction("PageUp")] PAGEUP = Std2K.PAGEUP,
    [TextControlAction("PageUp.Selection")] PAGEUP_EXT = Std2K.PAGEUP_EXT,
    [TextControlAction("PageDown")] PAGEDN = Std2K.PAGEDN,
    [TextControlAction("PageDown.Selection")] PAGEDN_EXT = Std2K.PAGEDN_EXT,
    [TextControlAction("PreviousWord")] WORDPREV = Std2K.WORDPREV,
    [TextControlAction("PreviousWord.Selection")] WORDPREV_EXT = Std2K.WORDPREV_EXT,
    [TextControlAction("NextWord")] WORDNEXT = Std2K.WORDNEXT,
    [TextControlAction("NextWord.Selection")] WORDNEXT_EXT = Std2K.WORDNEXT_EXT,
    /// <summary>
    /// The same action name as SelectAll in the standard 97 set, so both command sets reach one
    /// action.
    /// </summary>
    [TextControlAction("SelectAll")] SELECTALL = Std2K.SELECTALL,
    /// <summary>
    /// The member name differs from the SDK's CANCEL, but the id is the same. It carries no action
    /// attribute.
    /// </summary>
    ECMD_CANCEL = Std2K.CANCEL
  }
}
