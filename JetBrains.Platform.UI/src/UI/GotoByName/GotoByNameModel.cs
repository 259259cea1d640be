/*
 * Holds the observable state of a go-to-by-name popup: caption, filter text, check box text and
 * flags, readiness with its message, the item list, toolbar buttons, and signals for executing an
 * item and for closing before execution. Every property, list and signal is created on the given
 * lifetime and wrapped with EnsureThisThread. Change logging is attached only when OptionTrace is
 * true, and it is a static field fixed to false.
 */
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.PopupMenu;
using JetBrains.UI.PopupMenu.Impl;

namespace JetBrains.UI.GotoByName
{
  public class GotoByNameModel
  {

    [NotNull]
    public readonly IProperty<string> CaptionText;
    /// <summary>
    /// Fixed to false, so InitLogging returns at once and no logging is attached.
    /// </summary>
    internal static readonly bool OptionTrace = false;
    [NotNull]
    public readonly IProperty<string> CheckBoxText;
    [NotNull]
    public readonly IProperty<string> FilterText;
    [NotNull]
    public readonly ISignal<JetPopupMenuItem> IncomingExecuteItem;
    [NotNull]
    public readonly IProperty<bool> IsCheckBoxChecked;
    [NotNull]
    public readonly IProperty<bool> IsCheckBoxCheckerVisible;
    [NotNull]
    public readonly IProperty<bool> IsCheckBoxVisible;
    [NotNull]
    public readonly IProperty<bool> IsReady;
    [NotNull]
    public readonly IListEvents<JetPopupMenuItem> Items;
    [NotNull]
    public readonly IProperty<string> NotReadyMessage;
    [NotNull]
    public readonly ISignal<bool> CloseBeforeExecute;
    [NotNull]
    public readonly IListEvents<IToolBarItemInfo> ToolbarButtons;

    public GotoByNameModel(Lifetime lifetime)
    {
      ToolbarButtons = new ListEvents<IToolBarItemInfo>(lifetime, "ToolbarButtons").EnsureThisThread();
      // NotReadyMessage starts empty and IsReady starts true, so a new model reads as ready; the
      // three check box flags start false.
      NotReadyMessage = new Property<string>(lifetime, "NotReadyMessage", "").EnsureThisThread();
      Items = new ListEvents<JetPopupMenuItem>(lifetime, "GotoByNameModel.Items").EnsureThisThread();
      IsReady = new Property<bool>(lifetime, "IsReady", true).EnsureThisThread();
      IsCheckBoxVisible = new Property<bool>(lifetime, "IsCheckBoxVisible").EnsureThisThread();
      IsCheckBoxCheckerVisible = new Property<bool>(lifetime, "IsCheckBoxCheckerVisible").EnsureThisThread();
      IsCheckBoxChecked = new Property<bool>(lifetime, "IsCheckBoxChecked").EnsureThisThread();
      // The signals pass the lifetime to EnsureThisThread, unlike the properties and lists.
      IncomingExecuteItem = new Signal<JetPopupMenuItem>(lifetime, "IncomingExecuteItem").EnsureThisThread(lifetime);
      FilterText = new Property<string>(lifetime, "FilterText", "").EnsureThisThread();
      CheckBoxText = new Property<string>(lifetime, "CheckBoxText", "").EnsureThisThread();
      CaptionText = new Property<string>(lifetime, "CaptionText", "").EnsureThisThread();
      CloseBeforeExecute = new Signal<bool>(lifetime, "ShouldCloseBeforeExecute").EnsureThisThread(lifetime);

      // Called last because it subscribes to the members, which must all be assigned by then.
      InitLogging(lifetime);
    }

    private void InitLogging(Lifetime lifetime)
    {
      if (!OptionTrace)
        return;

      // Items is logged through a derived count rather than element by element.
      Items.CreateCount(lifetime).LogChanges(lifetime, this);
      CaptionText.LogChanges(lifetime, this);
      CheckBoxText.LogChanges(lifetime, this);
      FilterText.LogChanges(lifetime, this);
      IncomingExecuteItem.LogFirings(lifetime, this);
      IsCheckBoxChecked.LogChanges(lifetime, this);
      IsCheckBoxCheckerVisible.LogChanges(lifetime, this);
      IsCheckBoxVisible.LogChanges(lifetime, this);
      IsReady.LogChanges(lifetime, this);
      NotReadyMessage.LogChanges(lifetime, this);
    }
  }
}
