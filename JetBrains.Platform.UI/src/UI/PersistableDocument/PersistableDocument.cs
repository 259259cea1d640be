/*
 * Holds observable state for a document named by a moniker: an icon that starts as the edit icon,
 * a dirty flag that starts true, and a signal raised to request a save.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.Icons;
using JetBrains.UI.Resources;
using JetBrains.Util;
namespace JetBrains.UI.PersistableDocument
{
  public class PersistableDocument
  {
    [NotNull]public readonly string Moniker;
    [NotNull]public readonly IProperty<IconId> Icon = new Property<IconId>("PersistableDocument.Icon", CommonThemedIcons.Edit.Id);
    [NotNull]public readonly IProperty<bool> IsDirty = new Property<bool>("PersistableDocument.IsDirty", true);
    [NotNull]public readonly ISimpleSignal SaveRequested = new SimpleSignal("PersistableDocument.Save");

    public PersistableDocument([NotNull] string moniker)
    {
      // An empty moniker is rejected with ArgumentNullException, so Moniker is never empty.
      if (StringUtil.IsEmpty(moniker))
        throw new ArgumentNullException("moniker");

      Moniker = moniker;
    }
  }
}
