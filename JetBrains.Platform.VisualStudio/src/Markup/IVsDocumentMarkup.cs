/*
 * Declares one operation that takes a text range and returns a non-null disposable.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.VsIntegration.Markup
{
  public interface IVsDocumentMarkup
  {
    [NotNull]
    IDisposable MakeReadonly(TextRange range);
  }
}
