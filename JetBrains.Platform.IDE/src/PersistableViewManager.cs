/*
 * Shell component whose default methods throw ArgumentNullException for null arguments and
 * otherwise throw NotSupportedException. Both methods are virtual, so a derived class can supply
 * real persistable views and text controls.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application; 
using JetBrains.DataFlow;
using JetBrains.TextControl;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.PersistableDocument;

namespace JetBrains.IDE
{
  [ShellComponent]
  public class PersistableViewManager
  {
    public static readonly bool OptionTrace = Defines.IsModeAssert;
    
    [NotNull]
    public virtual IPersistableView CreatePersistableView(
                                        [NotNull] LifetimeDefinition lifetimeDefinition, 
                                        [NotNull] PersistableDocument persistableDocument, 
                                        [NotNull] EitherControl contentControl)
    {
      if (lifetimeDefinition == null) throw new ArgumentNullException("lifetimeDefinition");
      if (persistableDocument == null) throw new ArgumentNullException("persistableDocument");
      if (contentControl == null) throw new ArgumentNullException("contentControl");
      
      // The supplied lifetime is terminated before throwing, so anything bound to it is released
      // even though no view is returned.
      lifetimeDefinition.Terminate();
      throw new NotSupportedException("This environment does not support the feature.");
    } 
    
    public virtual IWinFormTextControl CreateTextControl([NotNull] IPersistableView persistableView)
    {
      if (persistableView == null) 
        throw new ArgumentNullException("persistableView");

      // The base implementation never creates a text control, even for a valid view.
      throw new NotSupportedException("This environment does not support the feature.");
    }
  }
}
