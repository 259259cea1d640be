/*
 * Declares shared action-bar types: the three display styles an item can take, and delegate
 * signatures for action-collection change events and for chained update and execute calls.
 */
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Icons;
using JetBrains.Util;

namespace JetBrains.ActionManagement
{
  public enum ActionBarItemDisplayStyle
  {
    Text,
    Image,
    ImageAndText
  }

  public delegate void ActionsHandler(IActionBase[] oldActions, IActionBase action);

  public delegate void DelegateExecute();
  public delegate bool DelegateUpdate();
}
