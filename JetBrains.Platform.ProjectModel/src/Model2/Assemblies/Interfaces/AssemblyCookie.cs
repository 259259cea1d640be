/*
 * Represents one holder's reference to an assembly file held in the assembly collection. The
 * cookie records the collection, the file and the holder id. Disposing it hands the cookie back to
 * the collection through ReleaseReference.
 */
using JetBrains.Annotations;
using JetBrains.ProjectModel.model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Model2.Assemblies.Impl;

namespace JetBrains.ProjectModel.Model2.Assemblies.Interfaces {
  /// <summary>
  /// Cookie holding a reference on an assembly. If disposed, the locked assembly
  /// can be removed if there are no other references.
  /// </summary>
  public class AssemblyCookie : IAssemblyCookie {
    [NotNull] private readonly AssemblyCollection myAssemblyCollection;
    [NotNull] private readonly IAssemblyFile myAssemblyFile;
    [NotNull] private readonly string myHolderId;

    #region ctor/dtor

    public AssemblyCookie([NotNull] AssemblyCollection assemblyCollection, [NotNull] IAssemblyFile assemblyFile, [NotNull] string holderId) {
      myAssemblyCollection = assemblyCollection;
      myAssemblyFile = assemblyFile;
      myHolderId = holderId;
    }

    #endregion

    /// <summary>
    /// Each call to Dispose passes this cookie to ReleaseReference; the collection decides what
    /// releasing means.
    /// </summary>
    public void Dispose() {
      myAssemblyCollection.ReleaseReference(this);
    }

    #region IAssemblyCookie Members

    [NotNull]
    public IAssemblyFile AssemblyFile {
      get { return myAssemblyFile; }
    }

    /// <summary>
    /// Not marked NotNull, and read from the file on each access, so it reflects whichever assembly
    /// the file belongs to at that moment.
    /// </summary>
    public IAssembly Assembly {
      get { return myAssemblyFile.Assembly; }
    }

    [NotNull]
    public string HolderId {
      get { return myHolderId; }
    }

    #endregion
  }
}
