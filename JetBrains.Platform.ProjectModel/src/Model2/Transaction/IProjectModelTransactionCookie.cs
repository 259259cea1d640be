using System;

namespace JetBrains.ProjectModel.Model2.Transaction
{
  /// <summary>
  /// A project model transaction: the edits made through it are committed or rolled back (as its
  /// default action says) when it is disposed.
  /// </summary>
  public interface IProjectModelTransactionCookie : IProjectModelEditor, IDisposable
  {
  }
}
