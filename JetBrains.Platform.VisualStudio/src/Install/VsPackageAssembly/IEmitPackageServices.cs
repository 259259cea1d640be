using System;
using System.CodeDom;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.VsIntegration.Install.VsPackageAssembly
{
  /// <summary>
  /// An emitter whose generated classes the package offers as services: each pair is the service type and the emitted
  /// class that implements it. Like the other Commit methods, the result is never null.
  /// </summary>
  public interface IEmitPackageServices
  {
    [NotNull]
    IEnumerable<JetTuple<Type, CodeTypeReference>> CommitToPackageServices();
  }
}
