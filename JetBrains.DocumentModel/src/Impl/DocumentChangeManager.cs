using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;

namespace JetBrains.DocumentModel.Impl
{
  /// <summary>
  /// The change provider of all documents: each applied edit enters the shell's change manager as
  /// this provider's change (a <see cref="DocumentChange"/>), so the providers that depend on it
  /// (text controls, markup) read it from the change map.
  /// </summary>
  [ShellComponent]
  public class DocumentChangeManager : IChangeProvider
  {
    [NotNull] private readonly ChangeManager myChangeManager;

    public DocumentChangeManager([NotNull] Lifetime lifetime, [NotNull] ChangeManager changeManager)
    {
      if (changeManager == null) throw new ArgumentNullException("changeManager");
      myChangeManager = changeManager;
      changeManager.RegisterChangeProvider(lifetime, this);
    }

    /// <summary>Called by a document after it has applied an edit.</summary>
    public void OnDocumentChanged([NotNull] DocumentChange change)
    {
      myChangeManager.OnProviderChanged(this, change, SimpleTaskExecutor.Instance);
    }

    /// <summary>Documents depend on no other provider: this provider only starts changes.</summary>
    public object Execute(IChangeMap changeMap)
    {
      return null;
    }
  }
}
