/*
 * Callbacks an action loader raises around loading actions from XML info, each stage offered for
 * one ActionsXmlInfo or a whole collection.
 */
using System.Collections.Generic;

namespace JetBrains.ActionManagement.ActionLoader
{
  public interface IActionLoadClient
  {
    void OnBeforeLoadActions(ActionsXmlInfo info);
    void OnAfterLoadActions(ActionsXmlInfo info);
    void OnAfterLoadActions(ICollection<ActionsXmlInfo> infos);
    void OnBeforeLoadActions(ICollection<ActionsXmlInfo> infos);
  }
}
