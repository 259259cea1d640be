/*
 * Hands out change units as disposables: three overloads fill in TransactionKind.Default or a null
 * finish action and then call the four-argument overload. Only that overload is virtual, so an
 * override there serves every overload. The base version ignores all arguments and returns
 * Disposable.Empty, so disposing its result does nothing and finishAction is never run.
 */
using System;
using JetBrains.Application;
using JetBrains.DataFlow;

namespace JetBrains.TextControl.Util
{
  [ShellComponent]
  public class TextControlChangeUnitFactory
  {
    public IDisposable CreateChangeUnit(ITextControl textControl, string changeName)
    {
      return CreateChangeUnit(textControl, changeName, TransactionKind.Default);
    }

    public IDisposable CreateChangeUnit(ITextControl textControl, string changeName, Action finishAction)
    {
      return CreateChangeUnit(textControl, changeName, TransactionKind.Default, finishAction);
    }

    public IDisposable CreateChangeUnit(ITextControl textControl, string changeName, TransactionKind kind)
    {
      return CreateChangeUnit(textControl, changeName, kind, null);
    }

    public virtual IDisposable CreateChangeUnit(ITextControl textControl, string changeName, TransactionKind kind, Action finishAction)
    {
      return Disposable.Empty;
    }
  }
}
