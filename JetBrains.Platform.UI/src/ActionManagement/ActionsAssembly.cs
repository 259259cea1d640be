/*
 * Pairs an assembly name with the name of its actions XML resource and gives the pair value
 * equality, so two instances with equal parts compare equal and hash alike; ToString shows only
 * the assembly's full name.
 */
using JetBrains.Annotations;
using JetBrains.Metadata.Utils;

namespace JetBrains.ActionManagement {
  public class ActionsAssembly {
    public readonly AssemblyNameInfo AssemblyNameInfo;
    public readonly string ActionsXml;

    public ActionsAssembly(AssemblyNameInfo assemblyNameInfo, string actionsXmlResourceName) {
      AssemblyNameInfo = assemblyNameInfo;
      ActionsXml = actionsXmlResourceName;
    }

    public override bool Equals(object obj) {
      var o = obj as ActionsAssembly;
      return o != null && ((o.AssemblyNameInfo == AssemblyNameInfo) && (o.ActionsXml == ActionsXml));
    }
    public override int GetHashCode() {
      // Multiplying the first hash by 137 before adding the second mixes both parts into one code.
      return AssemblyNameInfo.GetHashCode()*137 + ActionsXml.GetHashCode();
    }

    public override string ToString() {
      return AssemblyNameInfo.FullName;
    }
  }
}
