namespace JetBrains.ActionManagement
{
  /// <summary>
  /// Hands an Update or Execute call on to the handler below the one running. The running handler is
  /// the first not removed at or below the given index; the call goes to the next one below it, with
  /// the action's current data context and presentation.
  /// </summary>
  internal class NextActionHandler
  {
    private readonly UpdatableAction myAction;
    private readonly int myIndex;

    public NextActionHandler(UpdatableAction action, int index)
    {
      myAction = action;
      myIndex = index;
    }

    private IActionHandler GetNext(out int index)
    {
      index = myIndex;
      if (myAction.GetNextHandler(ref index) == null)
        return null;
      --index;
      return myAction.GetNextHandler(ref index);
    }

    public bool CallUpdate()
    {
      int index;
      var handler = GetNext(out index);
      if (handler == null)
        return false;
      return handler.Update(myAction.DataContext, myAction.Presentation, new NextActionHandler(myAction, index).CallUpdate);
    }

    public void CallExecute()
    {
      int index;
      var handler = GetNext(out index);
      if (handler != null)
        handler.Execute(myAction.DataContext, new NextActionHandler(myAction, index).CallExecute);
    }
  }
}
